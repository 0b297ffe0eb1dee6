using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SpeechTranslatorHUD.Services;

public readonly struct SubtitleResult
{
    public SubtitleResult(string originalText, string translatedText, long latencyMs, int historyCount)
    {
        OriginalText = originalText;
        TranslatedText = translatedText;
        LatencyMs = latencyMs;
        HistoryCount = historyCount;
    }

    public string OriginalText { get; }
    public string TranslatedText { get; }
    public long LatencyMs { get; }
    public int HistoryCount { get; }
}

/// <summary>
/// Owns the transcription -> translation pipeline plus its shared infrastructure
/// (in-flight lock, duplicate detection, training-data capture, session history).
/// The UI only supplies the current settings and UI sinks via events.
/// </summary>
public sealed class SubtitlePipelineService
{
    /// <summary>
    /// Processes one utterance at a time; later calls queue here instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly GroqAiService _ai;
    private readonly DataCollectorService _collector;
    private readonly SessionHistoryService _history;
    private string _lastOriginalText = string.Empty;

    /// <summary>Whisper language selection ("auto" or an ISO code).</summary>
    public string SourceLanguage { get; set; } = "auto";

    /// <summary>Translation target language name.</summary>
    public string TargetLanguage { get; set; } = "Indonesian";

    /// <summary>Provider of the currently active VAD detector name, for training-data rows.</summary>
    public Func<string> GetVadName { get; set; } = () => "unknown";

    /// <summary>Provider of trial/paywall expiry state.</summary>
    public Func<bool> IsExpired { get; set; } = () => false;

    /// <summary>Fired before each transcription attempt (drives the REC indicator).</summary>
    public event Action? OnProcessingStarted;

    /// <summary>Fired whenever an attempt ends without a subtitle (too short, duplicate, hallucination).</summary>
    public event Action? OnIdle;

    /// <summary>Fired after a successful transcription + translation.</summary>
    public event Action<SubtitleResult>? OnTranslated;

    /// <summary>Fired on pipeline failures with a display-ready message.</summary>
    public event Action<string>? OnError;

    /// <summary>Fired when the trial has expired (instead of processing).</summary>
    public event Action? OnTrialExpired;

    public SubtitlePipelineService(GroqAiService ai, DataCollectorService collector, SessionHistoryService history)
    {
        _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _history = history ?? throw new ArgumentNullException(nameof(history));
    }

    /// <summary>Clears duplicate-detection memory (start of a new listening session).</summary>
    public void Reset()
    {
        _lastOriginalText = string.Empty;
    }

    public async Task ProcessAsync(byte[] wavBytes)
    {
        // The expiry check comes before the lock, so an expired trial never waits behind work in
        // progress.
        if (IsExpired())
        {
            OnTrialExpired?.Invoke();
            return;
        }

        await _lock.WaitAsync();
        try
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Stopwatch latency includes transcription and translation but not the time spent
            // waiting for the lock.
            OnProcessingStarted?.Invoke();

            string originalText = await _ai.TranscribeAsync(wavBytes, SourceLanguage);
            originalText = (originalText ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(originalText) || originalText.Length < 2)
            {
                OnIdle?.Invoke();
                return;
            }

            // A case-insensitive repeat of the previous accepted text is ignored, because
            // overlapping segments can give the same transcript twice.
            if (string.Equals(originalText, _lastOriginalText, StringComparison.OrdinalIgnoreCase) ||
                HallucinationFilter.IsHallucination(originalText))
            {
                OnIdle?.Invoke();
                return;
            }

            // Recorded before translation, so a later translation failure still stops a repeat of
            // this text from being processed again.
            _lastOriginalText = originalText;

            string translatedText = await _ai.TranslateAsync(originalText, TargetLanguage);
            // A blank translation isn't rejected here unless the filter flags it; it goes to
            // history as-is.
            if (HallucinationFilter.IsHallucination(translatedText))
            {
                OnIdle?.Invoke();
                return;
            }

            sw.Stop();
            string vadName = GetVadName();
            long latencyMs = sw.ElapsedMilliseconds;

            _collector.EnqueuePair(
                original: originalText,
                translated: translatedText,
                sourceLang: SourceLanguage,
                targetLang: TargetLanguage,
                providerUsed: _ai.LastUsedNmtProvider,
                vadUsed: vadName,
                latencyMs: latencyMs,
                clientDeviceId: _collector.DeviceId);

            _history.Add(originalText, translatedText, TimeSpan.FromMilliseconds(latencyMs));

            // History.Count is read after Add, so it includes this item; another service sharing
            // the history may change the value.
            OnTranslated?.Invoke(new SubtitleResult(originalText, translatedText, latencyMs, _history.Count));
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
        }
        finally
        {
            _lock.Release();
        }
    }
}
