/*
 * Tests AppConfig.Load on settings files written to temporary paths, the order ApiKeyResolver
 * searches for keys through injected environment and file delegates, and the trial signature
 * check. In these cases a missing file or a bad value never throws; defaults take its place.
 */
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD.Tests;

public class ConfigTests
{
    /// <summary>
    /// The finally deletes the temporary file even if Load throws.
    /// </summary>
    private static AppConfig LoadJson(string json)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        try { return AppConfig.Load(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Settings_file_providers_inherit_the_nmt_model_and_blank_names_are_dropped()
    {
        // Property names appear both lower-camel and Pascal case, so matching ignores case.
        AppConfig config = LoadJson("""
            { "NmtModel": "m1", "TargetLanguage": "English", "EdgeTtsUrl": "ws://tts.test/v1?T=1",
              "NmtProviders": [ { "name": "glm", "baseUrl": "https://glm.test/v1", "Enabled": false },
                                { "Name": "google-web" }, { "name": " " } ] }
            """);

        Assert.Equal("English", config.TargetLanguage);
        Assert.Equal("ws://tts.test/v1?T=1", config.EdgeTtsUrl);
        // The provider whose name is only a space is dropped.
        Assert.Equal(["glm", "google-web"], config.NmtProviders.Select(p => p.Name));
        // glm has no model of its own, so it inherits NmtModel m1, and it keeps Enabled false.
        Assert.Equal(("m1", false), (config.NmtProviders[0].Model, config.NmtProviders[0].Enabled));
        // google-web is not given the inherited model.
        Assert.Equal("", config.NmtProviders[1].Model);
    }

    [Fact]
    public void A_bad_value_keeps_defaults_for_settings_not_yet_read()
    {
        // "yes" is not a boolean, so reading stops at DeveloperMode.
        AppConfig config = LoadJson("""{ "SourceLanguage": "en", "DeveloperMode": "yes", "CloudCollectorUrl": "https://c.test", "MaxBufferSeconds": 9 }""");

        Assert.Equal("en", config.SourceLanguage);
        // Settings read after the bad value keep their defaults: an empty collector URL and 1.6 s.
        Assert.Equal("", config.CloudCollectorUrl);
        Assert.Equal(1.6, config.MaxBufferSeconds);
    }

    [Fact]
    public void Without_providers_the_default_chain_is_groq_glm_google_web()
    {
        // The file does not exist, so every setting comes from defaults.
        AppConfig config = AppConfig.Load(Path.Combine(Path.GetTempPath(), "missing-appsettings.json"));

        Assert.Equal(["groq", "glm", "google-web"], config.NmtProviders.Select(p => p.Name));
        Assert.Equal(config.NmtModel, config.NmtProviders[0].Model);
        Assert.False(config.NmtProviders[2].IsOpenAiCompatible);
        Assert.Equal("AUTO ➔ ID", AppConfig.FormatLanguageBadge(config.SourceLanguage, config.TargetLanguage));
    }

    [Fact]
    public void Api_keys_come_from_explicit_then_environment_then_server_env_then_env()
    {
        string start = Path.Combine(Path.GetTempPath(), "a", "b");
        string serverEnv = Path.Combine(start, "server", ".env"), rootEnv = Path.Combine(start, ".env");
        // The dictionary plays the file system: keys are paths, values their lines, and
        // ContainsKey answers whether a file exists.
        var files = new Dictionary<string, string[]>
        {
            [serverEnv] = ["GROQ_API_KEY=\"server\""],
            [rootEnv] = ["GROQ_API_KEY=root", "GEMINI_API_KEY=root"],
            [Path.Combine(Path.GetDirectoryName(start)!, ".env")] = ["GEMINI_API_KEY=parent"],
        };
        // The environment lookup yields the gemini argument for GEMINI_API_KEY and null for every
        // other name.
        ResolvedApiKeys Resolve(string groq, string? gemini = null)
            => ApiKeyResolver.Resolve(groq, "", name => name == "GEMINI_API_KEY" ? gemini! : null!, start, path => files[path], files.ContainsKey);

        // The explicit groq key is trimmed, and gemini comes from the environment.
        ResolvedApiKeys keys = Resolve(" explicit ", "from-env");
        Assert.Equal(("explicit", "from-env"), (keys.GroqKey, keys.GeminiKey));

        keys = Resolve("");
        // server/.env wins and its quotes are stripped; gemini stays empty although start/.env has
        // one, so rootEnv is not read while server/.env exists.
        Assert.Equal(("server", ""), (keys.GroqKey, keys.GeminiKey));

        files.Remove(serverEnv);
        files.Remove(rootEnv);
        // With both removed, the search climbs to the parent directory's .env.
        Assert.Equal("parent", Resolve("").GeminiKey);
    }

    [Fact]
    public void Trial_signature_fails_for_other_seconds_or_another_device()
    {
        string signature = TrialStateCrypto.ComputeSignature("device-a", 120);

        // Verification accepts the signature in lower case.
        Assert.True(TrialStateCrypto.VerifySignature("device-a", 120, signature.ToLowerInvariant()));
        Assert.False(TrialStateCrypto.VerifySignature("device-a", 119, signature));
        Assert.False(TrialStateCrypto.VerifySignature("device-b", 120, signature));
    }
}
