/*
 * Builds an immutable settings object in stages: it starts from built-in defaults, overrides them
 * with values from a JSON settings file when one exists, settles the NMT provider chain, and
 * finally lets an environment variable decide developer mode. ParseNmtProvider turns each provider
 * array element into a config. BuildDefaultNmtProviders supplies a chain when none survives
 * parsing. The configured NmtModel is passed down to providers that need a model and leave it
 * blank. A read or parse error is logged and keeps whatever was assigned before it, with defaults
 * for the rest.
 */
using System;
using System.Text.Json;

namespace SpeechTranslatorHUD.Services;

public sealed class AppConfig
{
    public const string DefaultRegisterUrl = "https://registration.example/api/register";

    /// <summary>
    /// Properties are init-only, so a config never changes once built. Load sets every property, so
    /// these initializers only apply to instances made directly with an object initializer.
    /// </summary>
    public string GroqApiKey { get; init; } = string.Empty;
    public string GeminiApiKey { get; init; } = string.Empty;
    public string SttModel { get; init; } = "whisper-large-v3-turbo";
    public string NmtModel { get; init; } = "qwen/qwen3.8-27b";
    public string SourceLanguage { get; init; } = "auto";
    public string TargetLanguage { get; init; } = "Indonesian";
    public bool DeveloperMode { get; init; } = false;
    public string CloudCollectorUrl { get; init; } = string.Empty;
    public string RegisterUrl { get; init; } = DefaultRegisterUrl;
    public string EdgeTtsUrl { get; init; } = string.Empty;

    // VAD Parameters
    public string VadMode { get; init; } = "auto";
    public double VadSpeechThreshold { get; init; } = 0.5;
    public double RmsThreshold { get; init; } = 0.0015;
    public double MinBufferSeconds { get; init; } = 0.45;
    public double MaxBufferSeconds { get; init; } = 1.6;
    public double SilenceFlushSeconds { get; init; } = 0.18;

    // NMT provider chain
    public System.Collections.Generic.IReadOnlyList<NmtProviderConfig> NmtProviders { get; init; } =
        Array.Empty<NmtProviderConfig>();

    /// <summary>
    /// settingsPath defaults to appsettings.json in the application base directory. A missing file
    /// is not an error and simply yields the defaults.
    /// </summary>
    public static AppConfig Load(string? settingsPath = null)
    {
        // These locals repeat the property initializers, and each one stays at its default unless
        // the file supplies a usable value, so a default changed in one place must be changed in
        // the other.
        var apiKeyGroq = string.Empty;
        var apiKeyGemini = string.Empty;
        var sttModel = "whisper-large-v3-turbo";
        var nmtModel = "qwen/qwen3.8-27b";
        var src = "auto";
        var tgt = "Indonesian";
        var developerMode = false;
        var collectorUrl = string.Empty;
        var registerUrl = DefaultRegisterUrl;
        var edgeTtsUrl = string.Empty;

        var vadMode = "auto";
        var vadSpeechThreshold = 0.5;
        var rmsThreshold = 0.0015;
        var minBufferSeconds = 0.45;
        var maxBufferSeconds = 1.6;
        var silenceFlushSeconds = 0.18;
        var nmtProviders = new System.Collections.Generic.List<NmtProviderConfig>();

        try
        {
            var path = settingsPath ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (System.IO.File.Exists(path))
            {
                var content = System.IO.File.ReadAllText(path);
                using (var doc = JsonDocument.Parse(content))
                {
                    var el = doc.RootElement;
                    // Property names match case-sensitively. A JSON null gives empty or the
                    // default, and SttModel, NmtModel, RegisterUrl and VadMode also reject blank
                    // strings. A value of the wrong kind, such as a number for SttModel or a
                    // string for DeveloperMode, makes GetString or GetBoolean throw, so every
                    // later property is skipped.
                    if (el.TryGetProperty("GroqApiKey", out var v1)) apiKeyGroq = v1.GetString() ?? string.Empty;
                    if (el.TryGetProperty("GeminiApiKey", out var v2)) apiKeyGemini = v2.GetString() ?? string.Empty;
                    if (el.TryGetProperty("SttModel", out var v3) && !string.IsNullOrWhiteSpace(v3.GetString())) sttModel = v3.GetString()!;
                    if (el.TryGetProperty("NmtModel", out var v4) && !string.IsNullOrWhiteSpace(v4.GetString())) nmtModel = v4.GetString()!;
                    if (el.TryGetProperty("SourceLanguage", out var v5)) src = v5.GetString() ?? "auto";
                    if (el.TryGetProperty("TargetLanguage", out var v6)) tgt = v6.GetString() ?? "Indonesian";
                    if (el.TryGetProperty("DeveloperMode", out var v7)) developerMode = v7.GetBoolean();
                    if (el.TryGetProperty("CloudCollectorUrl", out var v8)) collectorUrl = v8.GetString() ?? string.Empty;
                    if (el.TryGetProperty("RegisterUrl", out var v9) && !string.IsNullOrWhiteSpace(v9.GetString())) registerUrl = v9.GetString()!;
                    if (el.TryGetProperty("EdgeTtsUrl", out var v10)) edgeTtsUrl = v10.GetString() ?? string.Empty;

                    if (el.TryGetProperty("VadMode", out var v20) && !string.IsNullOrWhiteSpace(v20.GetString())) vadMode = v20.GetString()!;
                    // TryGetDouble throws unless the value is a JSON number. A quoted "0.5"
                    // therefore ends parsing in the catch rather than being skipped.
                    if (el.TryGetProperty("VadSpeechThreshold", out var v21) && v21.TryGetDouble(out var d1)) vadSpeechThreshold = d1;
                    if (el.TryGetProperty("RmsThreshold", out var v22) && v22.TryGetDouble(out var d2)) rmsThreshold = d2;
                    if (el.TryGetProperty("MinBufferSeconds", out var v23) && v23.TryGetDouble(out var d3)) minBufferSeconds = d3;
                    if (el.TryGetProperty("MaxBufferSeconds", out var v24) && v24.TryGetDouble(out var d4)) maxBufferSeconds = d4;
                    if (el.TryGetProperty("SilenceFlushSeconds", out var v25) && v25.TryGetDouble(out var d5)) silenceFlushSeconds = d5;
                    // A non-array NmtProviders is ignored. Unnamed entries are dropped, so an
                    // array holding only unnamed entries falls back to the default chain below.
                    if (el.TryGetProperty("NmtProviders", out var providersEl) && providersEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var pe in providersEl.EnumerateArray())
                        {
                            var provider = ParseNmtProvider(pe);
                            if (provider is not null) nmtProviders.Add(provider);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The provider chain and the environment override below still run after a failure.
            AppLogger.Warn($"[AppConfig] Gagal membaca appsettings.json: {ex.Message}", ex);
        }

        // Build default provider chain when none configured: groq → glm → google-web
        if (nmtProviders.Count == 0)
        {
            // An empty list from no file, no array, or no named entries is replaced by the default
            // chain.
            nmtProviders = BuildDefaultNmtProviders(nmtModel);
        }
        else
        {
            // OpenAI-compatible providers with a blank model inherit NmtModel. The entry is
            // replaced by a new config carrying over the other listed fields.
            for (var i = 0; i < nmtProviders.Count; i++)
            {
                var p = nmtProviders[i];
                if (p.IsOpenAiCompatible && string.IsNullOrWhiteSpace(p.Model))
                {
                    nmtProviders[i] = new NmtProviderConfig
                    {
                        Name = p.Name,
                        BaseUrl = p.BaseUrl,
                        Model = nmtModel,
                        ApiKeyEnv = p.ApiKeyEnv,
                        ApiKey = p.ApiKey,
                        Enabled = p.Enabled
                    };
                }
            }
        }

        // A non-blank variable overrides the file. "true" in any case, or "1", enables developer
        // mode; any other value, such as "yes", disables it.
        var envDeveloperMode = Environment.GetEnvironmentVariable("SPEECH_TRANSLATOR_DEVELOPER_MODE");
        if (!string.IsNullOrWhiteSpace(envDeveloperMode))
        {
            developerMode = envDeveloperMode.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || envDeveloperMode.Trim() == "1";
        }

        return new AppConfig
        {
            GroqApiKey = apiKeyGroq,
            GeminiApiKey = apiKeyGemini,
            SttModel = sttModel,
            NmtModel = nmtModel,
            SourceLanguage = src,
            TargetLanguage = tgt,
            DeveloperMode = developerMode,
            CloudCollectorUrl = collectorUrl,
            RegisterUrl = registerUrl,
            EdgeTtsUrl = edgeTtsUrl,
            VadMode = vadMode,
            VadSpeechThreshold = vadSpeechThreshold,
            RmsThreshold = rmsThreshold,
            MinBufferSeconds = minBufferSeconds,
            MaxBufferSeconds = maxBufferSeconds,
            SilenceFlushSeconds = silenceFlushSeconds,
            NmtProviders = nmtProviders
        };
    }

    /// <summary>
    /// Accepts both PascalCase and camelCase keys. When both are present, the camelCase value wins
    /// unless it is JSON null. An element that is not an object, or a non-string value, throws into
    /// Load's catch, which abandons the remaining providers.
    /// </summary>
    private static NmtProviderConfig? ParseNmtProvider(JsonElement el)
    {
        string name = string.Empty;
        string baseUrl = string.Empty;
        string model = string.Empty;
        string apiKeyEnv = string.Empty;
        string apiKey = string.Empty;
        bool enabled = true;

        if (el.TryGetProperty("Name", out var n1)) name = n1.GetString() ?? string.Empty;
        if (el.TryGetProperty("name", out var n2)) name = n2.GetString() ?? name;
        if (el.TryGetProperty("BaseUrl", out var b1)) baseUrl = b1.GetString() ?? string.Empty;
        if (el.TryGetProperty("baseUrl", out var b2)) baseUrl = b2.GetString() ?? baseUrl;
        if (el.TryGetProperty("Model", out var m1)) model = m1.GetString() ?? string.Empty;
        if (el.TryGetProperty("model", out var m2)) model = m2.GetString() ?? model;
        if (el.TryGetProperty("ApiKeyEnv", out var e1)) apiKeyEnv = e1.GetString() ?? string.Empty;
        if (el.TryGetProperty("apiKeyEnv", out var e2)) apiKeyEnv = e2.GetString() ?? apiKeyEnv;
        if (el.TryGetProperty("ApiKey", out var k1)) apiKey = k1.GetString() ?? string.Empty;
        if (el.TryGetProperty("apiKey", out var k2)) apiKey = k2.GetString() ?? apiKey;
        // Enabled defaults to true, and only a literal JSON false in either spelling turns it off.
        // A string "false" or the number 0 leaves the provider enabled.
        if (el.TryGetProperty("Enabled", out var en1) && en1.ValueKind == JsonValueKind.False) enabled = false;
        if (el.TryGetProperty("enabled", out var en2) && en2.ValueKind == JsonValueKind.False) enabled = false;

        // Entries whose name is missing or blank are rejected by returning null, and Load skips
        // them.
        if (string.IsNullOrWhiteSpace(name)) return null;

        return new NmtProviderConfig
        {
            Name = name.Trim(),
            BaseUrl = baseUrl?.Trim() ?? string.Empty,
            Model = model?.Trim() ?? string.Empty,
            ApiKeyEnv = apiKeyEnv?.Trim() ?? string.Empty,
            ApiKey = apiKey?.Trim() ?? string.Empty,
            Enabled = enabled
        };
    }

    /// <summary>
    /// Only the first entry follows the configured NmtModel. The second has a fixed model, and the
    /// last sets only a name, leaving its other fields at their defaults.
    /// </summary>
    private static System.Collections.Generic.List<NmtProviderConfig> BuildDefaultNmtProviders(string nmtModel)
    {
        return new System.Collections.Generic.List<NmtProviderConfig>
        {
            new NmtProviderConfig
            {
                Name = "groq",
                BaseUrl = "https://api.groq.com/openai/v1",
                Model = nmtModel,
                ApiKeyEnv = "GROQ_API_KEY"
            },
            new NmtProviderConfig
            {
                Name = "glm",
                BaseUrl = "https://api.z.ai/v1",
                Model = "glm-4.7-flash",
                ApiKeyEnv = "GLM_API_KEY"
            },
            new NmtProviderConfig
            {
                Name = "google-web"
            }
        };
    }

    /// <summary>
    /// Uppercases the source as given. The target becomes ID for "Indonesian" or anything starting
    /// with "id" (case-insensitive) and is uppercased otherwise. For example, ("en", "Japanese")
    /// gives "EN ➔ JAPANESE", and (null, null) gives "AUTO ➔ ID".
    /// </summary>
    public static string FormatLanguageBadge(string? source, string? target)
    {
        var s = (source ?? "auto").ToUpperInvariant();
        var t = (target ?? "Indonesian");
        var tgt = t.StartsWith("id", StringComparison.OrdinalIgnoreCase) || t.Equals("Indonesian", StringComparison.OrdinalIgnoreCase)
            ? "ID"
            : t.ToUpperInvariant();
        return $"{s} ➔ {tgt}";
    }
}
