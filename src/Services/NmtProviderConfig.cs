namespace SpeechTranslatorHUD.Services;

/// <summary>
/// One entry of the NMT provider chain (<see cref="AppConfig.NmtProviders"/>), tried in order by
/// <see cref="GroqAiService.TranslateAsync"/>.
/// </summary>
public sealed class NmtProviderConfig
{
    /// <summary>Kind google-web: Google's web translate endpoint instead of an OpenAI-style chat API.</summary>
    public const string GoogleWebName = "google-web";

    public string Name { get; init; } = string.Empty;
    public string BaseUrl { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string ApiKeyEnv { get; init; } = string.Empty;
    public string ApiKey { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;

    /// <summary>True for every provider that speaks <c>/chat/completions</c>, i.e. all but google-web.</summary>
    public bool IsOpenAiCompatible => !string.Equals(Name, GoogleWebName, StringComparison.OrdinalIgnoreCase);
}
