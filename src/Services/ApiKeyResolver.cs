/*
 * Fills in two API keys. Each key falls back on its own from its argument, to the process
 * environment, to the nearest .env file found by walking up from a start directory. Both keys are
 * returned together in ResolvedApiKeys, and a key that is found nowhere comes back as an empty
 * string, never null.
 */
using System;
using System.IO;

namespace SpeechTranslatorHUD.Services;

// Resolves API keys with this precedence:
// explicit value > environment variable > repo-level .env file (server/.env or .env).
// File and environment access are injectable so behavior is unit-testable.
public readonly struct ResolvedApiKeys
{
    public string GroqKey { get; }
    public string GeminiKey { get; }

    public ResolvedApiKeys(string groqKey, string geminiKey)
    {
        GroqKey = groqKey;
        GeminiKey = geminiKey;
    }
}

public static class ApiKeyResolver
{
    public static ResolvedApiKeys Resolve(
        string groqKey,
        string geminiKey,
        Func<string, string> readEnv = null,
        string startDirectory = null,
        Func<string, string[]> readAllLines = null,
        Func<string, bool> fileExists = null)
    {
        // Null delegates fall back to the real environment, file system and base directory, so a
        // caller passes only the ones a test needs to replace.
        readEnv ??= Environment.GetEnvironmentVariable;
        readAllLines ??= System.IO.File.ReadAllLines;
        fileExists ??= System.IO.File.Exists;
        startDirectory ??= AppDomain.CurrentDomain.BaseDirectory;

        // Arguments are trimmed, so a whitespace-only argument becomes empty and falls through to
        // the environment; environment values are used as returned.
        var groq = groqKey?.Trim() ?? string.Empty;
        var gemini = geminiKey?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(groq))
            groq = readEnv("GROQ_API_KEY") ?? string.Empty;
        if (string.IsNullOrEmpty(gemini))
            gemini = readEnv("GEMINI_API_KEY") ?? string.Empty;

        // The directory walk runs only while at least one key is still empty, and it never
        // overwrites a key that is already set.
        if (string.IsNullOrEmpty(groq) || string.IsNullOrEmpty(gemini))
        {
            var dir = new DirectoryInfo(startDirectory);
            while (dir != null)
            {
                var serverDotEnv = Path.Combine(dir.FullName, "server", ".env");
                var rootDotEnv = Path.Combine(dir.FullName, ".env");
                // In each directory server/.env takes priority over .env; if both exist, only
                // server/.env is read.
                var dotEnvPath = fileExists(serverDotEnv) ? serverDotEnv :
                                 fileExists(rootDotEnv) ? rootDotEnv : string.Empty;

                if (!string.IsNullOrEmpty(dotEnvPath))
                {
                    // The '=' must follow the name directly: GROQ_API_KEY="abc" yields abc after
                    // trimming spaces and quotes, while GROQ_API_KEY = abc is skipped. If a key
                    // appears twice, the first non-empty value wins.
                    foreach (var line in readAllLines(dotEnvPath))
                    {
                        var t = line.Trim();
                        if (t.StartsWith("GROQ_API_KEY=") && string.IsNullOrEmpty(groq))
                            groq = t.Substring("GROQ_API_KEY=".Length).Trim().Trim('"', '\'');
                        if (t.StartsWith("GEMINI_API_KEY=") && string.IsNullOrEmpty(gemini))
                            gemini = t.Substring("GEMINI_API_KEY=".Length).Trim().Trim('"', '\'');
                    }
                    // Stops at the first directory that has a .env file, even if a key is still
                    // empty, so parent directories are never consulted after that.
                    break;
                }
                dir = dir.Parent;
            }
        }

        return new ResolvedApiKeys(groq, gemini);
    }
}
