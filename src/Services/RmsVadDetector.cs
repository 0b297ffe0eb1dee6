using System;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// RMS energy heuristic wrapped in the unified VAD contract.
/// </summary>
public sealed class RmsVadDetector : IVadDetector
{
    /// <summary>
    /// Decides speech purely by comparing the caller-supplied RMS with a threshold; the PCM span is
    /// ignored.
    /// </summary>
    public string Name => "RMS Energy VAD";

    public double RmsThreshold { get; set; }

    public RmsVadDetector(double rmsThreshold = 0.0015)
    {
        RmsThreshold = rmsThreshold;
    }

    public bool IsSpeech(ReadOnlySpan<byte> pcm16kMono16Bit, double rms)
    {
        // The boundary counts as speech: an RMS exactly equal to the threshold returns true.
        return rms >= RmsThreshold;
    }

    public void Reset()
    {
        // Stateless; nothing to reset.
    }

    public void Dispose()
    {
        // Nothing unmanaged.
    }
}
