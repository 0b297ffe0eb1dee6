/*
 * Sends speech to an OpenAI-compatible transcription endpoint and sends text through the
 * configured translation providers in order, returning the first success. Transcription posts to
 * the base URL of the provider named groq, or the default Groq URL, using the resolved Groq key.
 * For translation, each provider uses either a chat-completions POST or a Google web GET. The
 * winner is recorded in LastUsedNmtProvider, and an exception is thrown only after every enabled
 * provider has failed. Long audio is split into chunks that are transcribed one at a time and
 * merged.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Klien cloud untuk STT (Whisper di Groq, API kompatibel OpenAI) dan terjemahan melalui rantai
/// provider NMT (<see cref="AppConfig.NmtProviders"/>): provider pertama yang berhasil menang.
/// </summary>
public sealed class GroqAiService
{
    private const string DefaultGroqBaseUrl = "https://api.groq.com/openai/v1";
    private const string DefaultGoogleWebBaseUrl = "https://translate.googleapis.com";

    private readonly AppConfig _config;
    private readonly ResolvedApiKeys _keys;
    private readonly HttpClient _http;

    /// <summary>Name of the provider that produced the last translation (for training rows).</summary>
    public string LastUsedNmtProvider { get; private set; } = string.Empty;

    public GroqAiService(AppConfig config, ResolvedApiKeys keys, HttpClient? http = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _keys = keys;
        // The 60-second timeout applies to each request; a long-form job is several requests, each
        // with its own limit.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Transkripsi satu WAV. <paramref name="language"/> "auto" membiarkan Whisper mendeteksi bahasa.
    /// </summary>
    public Task<string> TranscribeAsync(byte[] wav, string language) => TranscribeAsync(wav, language, CancellationToken.None);

    /// <summary>
    /// Transkripsi audio panjang: PCM dipotong <see cref="AdaptiveAudioChunker"/>, tiap potongan
    /// ditranskripsi berurutan lalu digabung dengan <see cref="TranscriptMerger"/>.
    /// </summary>
    public async Task<string> TranscribeLongFormAsync(byte[] wav, string language, CancellationToken cancellationToken)
    {
        byte[] pcm = WavCodec.ExtractPcm(wav);
        var parts = new List<string>();
        // Chunks are transcribed one after another, not in parallel, so the parts reach the merger
        // in audio order.
        foreach (AudioChunk chunk in new AdaptiveAudioChunker().Split(pcm))
        {
            // Cancellation is checked between chunks and is also passed into each request.
            cancellationToken.ThrowIfCancellationRequested();
            // Each chunk becomes a standalone WAV by slicing the raw PCM at the chunk's byte
            // offset and length.
            byte[] chunkWav = WavCodec.BuildWavFile(pcm.AsSpan(chunk.OffsetBytes, chunk.LengthBytes).ToArray());
            parts.Add(await TranscribeAsync(chunkWav, language, cancellationToken));
        }

        return TranscriptMerger.Merge(parts);
    }

    public Task<string> TranslateIndonesianToEnglishAsync(string text) => TranslateAsync(text, "English");

    /// <summary>
    /// Menerjemahkan lewat rantai provider; kegagalan dicatat lalu provider berikutnya dicoba.
    /// </summary>
    /// <exception cref="InvalidOperationException">Semua provider gagal.</exception>
    public async Task<string> TranslateAsync(string text, string targetLanguage)
    {
        // Providers are tried in configuration order and disabled ones are skipped; with none
        // enabled, the loop falls straight through to the exception.
        foreach (NmtProviderConfig provider in _config.NmtProviders.Where(p => p.Enabled))
        {
            try
            {
                string translated = provider.IsOpenAiCompatible
                    ? await TranslateWithChatAsync(provider, text, targetLanguage)
                    : await TranslateWithGoogleWebAsync(provider, text, targetLanguage);
                // Set only on success, so after a total failure it still names whichever provider
                // last succeeded.
                LastUsedNmtProvider = provider.Name;
                return translated;
            }
            catch (Exception ex)
            {
                // Any exception, including HTTP errors and missing JSON properties, moves on to
                // the next provider.
                AppLogger.Warn($"[NMT] Provider {provider.Name} gagal: {ex.Message}", ex);
            }
        }

        throw new InvalidOperationException("Semua provider terjemahan gagal.");
    }

    private async Task<string> TranscribeAsync(byte[] wav, string language, CancellationToken cancellationToken)
    {
        // Uses the BaseUrl of the entry named exactly groq, matched case-sensitively, even if that
        // entry is disabled. A missing entry or an empty URL falls back to the default.
        string baseUrl = _config.NmtProviders.FirstOrDefault(p => p.Name == "groq")?.BaseUrl is { Length: > 0 } url ? url : DefaultGroqBaseUrl;
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "audio.wav");
        form.Add(new StringContent(_config.SttModel), "model");
        // Matched case-insensitively; any other value is sent as given.
        if (!string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
        {
            form.Add(new StringContent(language), "language");
        }

        form.Add(new StringContent("json"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}/audio/transcriptions") { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _keys.GroqKey);
        using JsonDocument doc = await SendForJsonAsync(request, cancellationToken);
        // Returns an empty string when text is JSON null; a missing text property throws.
        return doc.RootElement.GetProperty("text").GetString() ?? string.Empty;
    }

    private async Task<string> TranslateWithChatAsync(NmtProviderConfig provider, string text, string targetLanguage)
    {
        var body = new
        {
            model = provider.Model,
            messages = new[]
            {
                new { role = "system", content = $"Translate the user's text into {targetLanguage}. Reply with the translation only, nothing else." },
                new { role = "user", content = text },
            },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{provider.BaseUrl.TrimEnd('/')}/chat/completions")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ResolveProviderKey(provider));
        using JsonDocument doc = await SendForJsonAsync(request, CancellationToken.None);
        // Takes the first choice's message content and trims it; an empty choices array throws,
        // which moves on to the next provider.
        return (doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty).Trim();
    }

    private async Task<string> TranslateWithGoogleWebAsync(NmtProviderConfig provider, string text, string targetLanguage)
    {
        string baseUrl = string.IsNullOrWhiteSpace(provider.BaseUrl) ? DefaultGoogleWebBaseUrl : provider.BaseUrl.TrimEnd('/');
        // The source language is left to auto-detection. The target name is mapped to a code, such
        // as Indonesian to id, and the text is URL-escaped into the query.
        string url = $"{baseUrl}/translate_a/single?client=gtx&sl=auto&tl={Uri.EscapeDataString(ToLanguageCode(targetLanguage))}&dt=t&q={Uri.EscapeDataString(text)}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using JsonDocument doc = await SendForJsonAsync(request, CancellationToken.None);
        // The first element of the response is an array of segments whose first item is a
        // translated piece. The pieces are joined in order, so two translated sentences come back
        // as one string.
        return string.Concat(doc.RootElement[0].EnumerateArray().Select(segment => segment[0].GetString())).Trim();
    }

    private async Task<JsonDocument> SendForJsonAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The body is read as a string and parsed; the caller disposes the returned document.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>ApiKey, else the variable named by ApiKeyEnv, else the resolved Groq/Gemini key.</summary>
    private string ResolveProviderKey(NmtProviderConfig provider)
    {
        if (!string.IsNullOrWhiteSpace(provider.ApiKey)) return provider.ApiKey;
        if (string.IsNullOrWhiteSpace(provider.ApiKeyEnv)) return string.Empty;
        string? fromEnv = Environment.GetEnvironmentVariable(provider.ApiKeyEnv);
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;
        // An unset variable falls back to the keys resolved at startup only for GROQ_API_KEY and
        // GEMINI_API_KEY; any other name yields an empty key.
        return provider.ApiKeyEnv switch
        {
            "GROQ_API_KEY" => _keys.GroqKey,
            "GEMINI_API_KEY" => _keys.GeminiKey,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Only English and Indonesian, trimmed and case-insensitive, are mapped; anything else is
    /// passed through trimmed, so a caller can pass a code such as fr directly.
    /// </summary>
    private static string ToLanguageCode(string language) => language.Trim().ToLowerInvariant() switch
    {
        "indonesian" => "id",
        "english" => "en",
        _ => language.Trim(),
    };
}
