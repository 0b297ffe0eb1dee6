using System;
using System.IO;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Memilih implementasi <see cref="IVadDetector"/> berdasarkan setting user
/// (auto/silero/rms). Mode "auto" memuat Silero VAD bila model ONNX tersedia, dan
/// jatuh ke RMS-only jika tidak.
/// </summary>
public static class VadDetectorFactory
{
    /// <summary>
    /// Nama file model default. Letakkan file ini (mis. <c>Models/silero_vad.onnx</c>)
    /// di samping executable agar mode auto/silero bisa aktif; kalau tidak ada, mode
    /// auto otomatis memakai RMS-only tanpa error.
    /// </summary>
    public const string DefaultModelFileName = "silero_vad.onnx";

    /// <summary>
    /// Membuat detector sesuai mode, memakai <see cref="ResolveModelPath"/> untuk mencari model
    /// di beberapa lokasi umum di samping executable.
    /// </summary>
    public static IVadDetector Create(string mode, double speechThreshold, double rmsThreshold)
        => Create(mode, speechThreshold, rmsThreshold, ResolveModelPath);

    public static IVadDetector Create(string mode, double speechThreshold, double rmsThreshold, Func<string?> modelPathResolver)
    {
        // Null becomes "auto"; any value other than "rms" tries Silero first.
        string normalizedMode = (mode ?? "auto").Trim().ToLowerInvariant();

        if (normalizedMode == "rms")
        {
            return new RmsVadDetector(rmsThreshold);
        }

        // The resolver is injectable so tests can simulate a present or missing model.
        string? modelPath = modelPathResolver();
        if (modelPath is null)
        {
            AppLogger.Warn("[VAD] Model silero_vad.onnx tidak ditemukan; memakai RMS VAD sebagai fallback.", null);
            return new RmsVadDetector(rmsThreshold);
        }

        try
        {
            // A model load failure falls back to RMS instead of propagating.
            var silero = new SileroVadDetector(modelPath, speechThreshold, rmsThreshold);
            AppLogger.Info($"[VAD] Silero VAD aktif (model: {modelPath}).");
            return silero;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[VAD] Gagal memuat Silero VAD ({ex.Message}); memakai RMS VAD sebagai fallback.", ex);
            return new RmsVadDetector(rmsThreshold);
        }
    }

    /// <summary>
    /// Mencari model ONNX di beberapa lokasi umum relatif terhadap assembly yang berjalan.
    /// </summary>
    public static string? ResolveModelPath()
    {
        // Order decides which copy wins: Models beside the executable, then beside it directly,
        // then the working directory, then three levels up.
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDirectory, "Models", DefaultModelFileName),
            Path.Combine(baseDirectory, DefaultModelFileName),
            Path.Combine(Directory.GetCurrentDirectory(), "Models", DefaultModelFileName),
            Path.Combine(baseDirectory, "..", "..", "..", "Models", DefaultModelFileName)
        ];

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                // Returns an absolute path, which also normalises the ".." segments.
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }
}
