/*
 * Tests the cloud-facing services against FakeCloud and FakeTtsServer, so no request leaves the
 * machine. Each test builds a GroqAiService whose HttpClient runs through the test's own
 * FakeCloud, then checks results together with what the fake recorded: hosts contacted,
 * transcribed text, the collector row or the SSML sent. The fake tags each translation with the
 * language it reads from the prompt, which is how these tests see the target language.
 */
using System.Text.Json;
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD.Tests;

public class CloudTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with empty host,
    /// transcription and failure lists.
    /// </summary>
    private readonly FakeCloud _cloud = new();

    /// <summary>
    /// FakeCloud answers 401 to chat and transcription requests without a bearer parameter, so
    /// providers built by Groq below work only if the service sends the resolved groq-key.
    /// </summary>
    private GroqAiService Ai(params NmtProviderConfig[] providers)
        => new(new AppConfig { NmtProviders = providers }, new ResolvedApiKeys("groq-key", ""), new HttpClient(_cloud));

    /// <summary>
    /// The provider names an environment variable but has no literal ApiKey, leaving the key to
    /// ResolvedApiKeys.
    /// </summary>
    private static NmtProviderConfig Groq(string host) => new() { Name = "groq", BaseUrl = $"https://{host}/openai/v1", Model = "m", ApiKeyEnv = "GROQ_API_KEY" };

    [Fact]
    public async Task Subtitle_pipeline_translates_an_utterance_into_history_and_the_collector()
    {
        using var collector = new DataCollectorService("https://collector.test/collect", "device-1", new HttpClient(_cloud));
        var history = new SessionHistoryService();
        // IsExpired starts true so the trial gate is checked before any network call.
        var pipeline = new SubtitlePipelineService(Ai(Groq("groq.test")), collector, history) { GetVadName = () => "RMS", IsExpired = () => true };
        var results = new List<SubtitleResult>();
        int expired = 0, idle = 0;
        pipeline.OnTranslated += results.Add;
        pipeline.OnTrialExpired += () => expired++;
        pipeline.OnIdle += () => idle++;

        await pipeline.ProcessAsync(Speech.Wav("good", "morning"));
        Assert.Equal(1, expired);
        // An expired trial raises OnTrialExpired once and contacts no host at all.
        Assert.Empty(_cloud.Hosts);

        pipeline.IsExpired = () => false;
        await pipeline.ProcessAsync(Speech.Wav("good", "morning"));
        // Neither the same words in capitals nor "thank you" adds a result; only the first
        // accepted utterance reaches results, while idle ends at 2.
        await pipeline.ProcessAsync(Speech.Wav("GOOD", "MORNING"));
        await pipeline.ProcessAsync(Speech.Wav("thank you"));

        SubtitleResult result = Assert.Single(results);
        Assert.Equal("good morning", result.OriginalText);
        // The "[Indonesian]" tag comes from "into Indonesian" in the pipeline's prompt, read back
        // by the fake.
        Assert.Equal("[Indonesian] good morning", result.TranslatedText);
        Assert.Equal(2, idle);
        Assert.Equal("[Indonesian] good morning", Assert.Single(history.Items).TranslatedText);
        using JsonDocument row = JsonDocument.Parse(await _cloud.Collected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("[Indonesian] good morning", row.RootElement.GetProperty("translated").GetString());
        Assert.Equal("groq", row.RootElement.GetProperty("providerUsed").GetString());
        Assert.Equal("RMS", row.RootElement.GetProperty("vadUsed").GetString());
        Assert.Equal("device-1", row.RootElement.GetProperty("clientDeviceId").GetString());
    }

    [Fact]
    public void Hallucination_filter_matches_whole_filler_phrases_and_text_without_letters()
    {
        Assert.True(HallucinationFilter.IsHallucination("  Terima kasih telah menonton! "));
        Assert.True(HallucinationFilter.IsHallucination("Subtitles by the Amara.org community"));
        Assert.True(HallucinationFilter.IsHallucination("♪ ..."));
        Assert.False(HallucinationFilter.IsHallucination("terima kasih atas bantuannya"));
        Assert.False(HallucinationFilter.IsHallucination(""));
    }

    [Fact]
    public async Task Provider_chain_skips_failed_and_disabled_providers_and_reports_when_all_fail()
    {
        // Hosts in FailingHosts answer 500, so the first provider fails.
        _cloud.FailingHosts.Add("down.test");
        GroqAiService ai = Ai(
            Groq("down.test"),
            new NmtProviderConfig { Name = "glm", BaseUrl = "https://glm.test/v1", Model = "glm", ApiKey = "k", Enabled = false },
            new NmtProviderConfig { Name = "google-web", BaseUrl = "https://google.test" });

        // With the first provider failing and glm disabled, google-web answers; its "[en] " tag is
        // the tl query value, showing the direction is into English.
        Assert.Equal("[en] selamat pagi", await ai.TranslateIndonesianToEnglishAsync("selamat pagi"));
        Assert.Equal("google-web", ai.LastUsedNmtProvider);
        // The disabled provider is never contacted.
        Assert.DoesNotContain("glm.test", _cloud.Hosts);

        // Once every enabled provider fails, the pipeline reports through OnError instead of
        // throwing out of ProcessAsync.
        _cloud.FailingHosts.Add("google.test");
        using var collector = new DataCollectorService("", "device-1");
        var pipeline = new SubtitlePipelineService(ai, collector, new SessionHistoryService());
        string? error = null;
        pipeline.OnError += message => error = message;
        await pipeline.ProcessAsync(Speech.Wav("good", "morning"));
        Assert.NotNull(error);
    }

    [Fact]
    public async Task Long_audio_is_transcribed_in_chunks_and_merged_without_the_overlap()
    {
        // 350 words of 100 ms each make 35 s of audio, more than one 30 s chunk.
        string[] words = Enumerable.Range(0, 350).Select(i => $"w{i}").ToArray();

        string text = await Ai(Groq("groq.test")).TranscribeLongFormAsync(Speech.Wav(words), "id", CancellationToken.None);

        Assert.Equal(2, _cloud.Transcribed.Count);
        // The second chunk begins at w298, the 29.8 s start that a hard cut's 0.2 s overlap gives.
        Assert.StartsWith("w298 w299 w300", _cloud.Transcribed[1]);
        // The overlap words w298 and w299 occur twice across the chunks but once in the merged
        // text.
        Assert.Equal(string.Join(' ', words), text);
    }

    [Fact]
    public async Task Outbound_interpreter_translates_to_english_and_speaks_it()
    {
        using var tts = new FakeTtsServer();
        var history = new SessionHistoryService();
        using var outbound = new OutboundInterpreterService(Ai(Groq("groq.test")), new EdgeTtsService(tts.Endpoint), new VirtualMicInjectorService(), history);
        var results = new List<OutboundResult>();
        outbound.OnTranslated += results.Add;

        await outbound.ProcessAsync(Speech.Wav("selamat", "pagi"), TimeSpan.FromSeconds(1));

        OutboundResult result = Assert.Single(results);
        Assert.Equal("selamat pagi", result.IndonesianText);
        Assert.Equal("[English] selamat pagi", result.EnglishText);
        Assert.Single(history.Items);
        // The English translation is what reaches the TTS server inside the voice element.
        Assert.Contains(">[English] selamat pagi</voice>", Assert.Single(tts.Ssml));
    }

    [Fact]
    public async Task Edge_tts_joins_audio_frames_and_escapes_the_ssml()
    {
        using var tts = new FakeTtsServer();

        // The ampersand and angle bracket check that the text is escaped before it goes into SSML.
        byte[] audio = await new EdgeTtsService(tts.Endpoint).SynthesizeAsync("Tom & Jerry <3", "en-US-AriaNeural");

        // The fake returns the text's UTF-8 bytes split over two audio frames, so equal text means
        // the service joins the frame payloads in order.
        Assert.Equal("Tom & Jerry <3", System.Text.Encoding.UTF8.GetString(audio));
        string ssml = Assert.Single(tts.Ssml);
        Assert.Contains("<voice name='en-US-AriaNeural'>Tom &amp; Jerry &lt;3</voice>", ssml);
    }
}
