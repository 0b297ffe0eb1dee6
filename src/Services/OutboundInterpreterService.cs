/*
 * Runs one push-to-talk recording through transcription, translation to English, speech synthesis
 * and injection into the virtual microphone, and raises events for progress, result, cancellation
 * and error. Each ProcessAsync call installs its own cancellation source in _cts and cancels the
 * one before it. A newer recording therefore passes a cancelled token to an older call's
 * transcription and, after synthesis, stops the older call's audio from being injected. A
 * translation is written to the session history before OnTranslated fires. Dispose cancels
 * whichever call is still in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Result of one push-to-talk utterance: the Indonesian transcript, its English translation and
/// the recorded duration.
/// </summary>
public readonly struct OutboundResult
{
    public OutboundResult(string indonesianText, string englishText, TimeSpan duration)
    {
        IndonesianText = indonesianText;
        EnglishText = englishText;
        Duration = duration;
    }

    public string IndonesianText { get; }
    public string EnglishText { get; }
    public TimeSpan Duration { get; }
}

public sealed class OutboundInterpreterService : IDisposable
{
    private readonly GroqAiService _ai;
    private readonly EdgeTtsService _tts;
    private readonly VirtualMicInjectorService _virtualMic;
    private readonly SessionHistoryService _history;

    /// <summary>
    /// Token source of the newest ProcessAsync call, or null when no call is running; it is swapped
    /// atomically because recordings can overlap.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Public properties for configs
    public string EnglishVoice { get; set; } = "en-US-ChristopherNeural";
    /// <summary>
    /// Passed as the language code to transcription; the default "id" matches the
    /// Indonesian-to-English translation step that follows.
    /// </summary>
    public string SourceLanguage { get; set; } = "id";

    // Events
    public event Action<string>? OnStageChanged;
    public event Action<OutboundResult>? OnTranslated;
    public event Action<string>? OnError;
    public event Action? OnCancelled;

    public OutboundInterpreterService(
        GroqAiService ai,
        EdgeTtsService tts,
        VirtualMicInjectorService virtualMic,
        SessionHistoryService history)
    {
        _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        _tts = tts ?? throw new ArgumentNullException(nameof(tts));
        _virtualMic = virtualMic ?? throw new ArgumentNullException(nameof(virtualMic));
        _history = history ?? throw new ArgumentNullException(nameof(history));
    }

    public async Task ProcessAsync(byte[] wavBytes, TimeSpan duration)
    {
        CancellationTokenSource newCts = new();
        // Exchange publishes this call's source and returns the previous one in a single step, so
        // two calls starting together cannot both miss each other.
        CancellationTokenSource? oldCts = Interlocked.Exchange(ref _cts, newCts);
        try
        {
            // Cancelling the older source is how a new recording supersedes an older one; the
            // older call has its token checked again before injection.
            oldCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Another session already replaced and disposed this token source.
        }

        CancellationToken token = newCts.Token;
        try
        {
            OnStageChanged?.Invoke("⏳ Menerjemahkan bicara Anda ke Inggris...");

            // Step 1: STT Indonesian to Transcript
            string idText = await _ai.TranscribeLongFormAsync(wavBytes, SourceLanguage, token);
            idText = (idText ?? string.Empty).Trim();

            // A blank transcript, one under two characters, or one flagged by HallucinationFilter
            // ends the call with OnCancelled, and nothing is added to history.
            if (string.IsNullOrWhiteSpace(idText) || idText.Length < 2 || HallucinationFilter.IsHallucination(idText))
            {
                OnCancelled?.Invoke();
                return;
            }

            // Step 2: Translate Indonesian transcript to English
            string enText = await _ai.TranslateIndonesianToEnglishAsync(idText);
            enText = (enText ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(enText))
            {
                OnCancelled?.Invoke();
                return;
            }

            // The recorded duration goes into the history item's Latency slot, so exports list it
            // on the latency line.
            _history.Add(idText, enText, duration);
            OnTranslated?.Invoke(new OutboundResult(idText, enText, duration));

            // Step 3: Synthesize English speech
            byte[] ttsAudio = await _tts.SynthesizeAsync(enText, EnglishVoice);
            // The token is checked only after synthesis: if a newer recording started meanwhile,
            // this stale audio is not played, though its text was already recorded and announced.
            // Empty or null audio is skipped as well.
            if (ttsAudio is { Length: > 0 } && !token.IsCancellationRequested)
            {
                // Step 4: Inject Audio to Virtual Microphone device
                await _virtualMic.InjectAudioAsync(ttsAudio);
            }
        }
        catch (OperationCanceledException)
        {
            // A superseded call only logs; no event fires, so the UI shows no error for it.
            AppLogger.Debug("[Outbound] Transcription cancelled by a newer PTT session.");
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex.Message);
        }
        finally
        {
            Interlocked.CompareExchange(ref _cts, null, newCts);
            newCts.Dispose();
        }
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_disposed) return;
        _disposed = true;

        try
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[OutboundInterpreterService] Kesalahan saat dispose: " + ex.Message);
        }
    }

    private bool _disposed;
}
