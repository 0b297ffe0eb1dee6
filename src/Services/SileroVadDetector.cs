using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Silero VAD v5 (silero_vad.onnx) inference. Frames samples into 512-sample chunks with the
/// 64-sample context convention, keeps the (2,1,128) recurrent state across calls, and makes a
/// decision as max(p) over the frames in a batch. A frame with p >= SpeechThreshold
/// (0.5 by default) yields IsSpeech. After repeated inference failures the detector disables
/// itself and falls back to the RMS heuristic.
/// </summary>
public sealed class SileroVadDetector : IVadDetector
{
    /// <summary>
    /// Fixed by the model contract: 16 kHz input, 512-sample frames and a (2,1,128) state; changing
    /// these breaks inference.
    /// </summary>
    private const int SampleRate = AudioFormat.TargetSampleRate;
    private const int FrameSamples = 512;
    private const int ContextSamples = 64;
    private const int StateElements = 2 * 1 * 128;
    private const int MaxConsecutiveFailures = 3;

    private readonly InferenceSession _session;
    private readonly object _lock = new();
    /// <summary>
    /// Leftover samples smaller than a frame are kept between calls and finish a frame on the next
    /// call.
    /// </summary>
    private readonly List<float> _pending = new(1024);
    private readonly float[] _context = new float[ContextSamples];
    private readonly float[] _state = new float[StateElements];
    private readonly float[] _frame = new float[FrameSamples];
    private readonly float[] _input = new float[ContextSamples + FrameSamples];
    private readonly double _fallbackRmsThreshold;
    private int _consecutiveFailures;
    private bool _disabled;

    /// <inheritdoc />
    public string Name => _disabled ? "RMS Energy VAD (Silero disabled)" : "Silero VAD v5 (ONNX)";

    /// <summary>
    /// Probability at or above which a frame counts as speech.
    /// </summary>
    public double SpeechThreshold { get; set; }

    /// <param name="modelPath">Path to silero_vad.onnx.</param>
    /// <param name="speechThreshold">Frame-probability gate (default 0.5).</param>
    /// <param name="fallbackRmsThreshold">RMS gate used when no frame could be evaluated or Silero is disabled.</param>
    public SileroVadDetector(string modelPath, double speechThreshold = 0.5, double fallbackRmsThreshold = 0.0015)
    {
        SpeechThreshold = speechThreshold;
        _fallbackRmsThreshold = fallbackRmsThreshold;

        // One thread per session keeps inference light on the CPU.
        SessionOptions options = new()
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = 1,
        };
        _session = new InferenceSession(modelPath, options);
    }

    /// <inheritdoc />
    public bool IsSpeech(ReadOnlySpan<byte> pcm16kMono16Bit, double rms)
    {
        // The lock serialises access to the shared buffers and recurrent state, which each frame
        // both reads and changes.
        lock (_lock)
        {
            // Convert and append every captured sample, then run as many full 32 ms frames as are
            // available. The batch decision is the max probability over the frames.
            for (int i = 0; i + 1 < pcm16kMono16Bit.Length; i += 2)
            {
                short sample = (short)(pcm16kMono16Bit[i] | (pcm16kMono16Bit[i + 1] << 8));
                _pending.Add(sample / 32768f);
            }

            bool ran = false;
            double maxProbability = 0;
            while (_pending.Count >= FrameSamples)
            {
                for (int i = 0; i < FrameSamples; i++)
                {
                    _frame[i] = _pending[i];
                }

                // Removing from the front of a List is O(n), which stays cheap while pending holds
                // about one frame of samples.
                _pending.RemoveRange(0, FrameSamples);
                double probability = RunFrame();
                if (probability > maxProbability)
                {
                    maxProbability = probability;
                }

                ran = true;
            }

            // This fallback also applies when leftover samples alone don't reach 512, for example
            // after a 20 ms batch.
            if (!ran)
            {
                // No full frame was available (very short batch): defer to the RMS gate for this call.
                return rms >= _fallbackRmsThreshold;
            }

            // Checked after framing so pending samples are still used up while disabled, keeping
            // the buffer bounded.
            if (_disabled)
            {
                return rms >= _fallbackRmsThreshold;
            }

            return maxProbability >= SpeechThreshold;
        }
    }

    /// <summary>
    /// Runs one 512-sample frame through the model, updating recurrent state and rolling context.
    /// Returns 0 on failure and disables the detector after repeated failures.
    /// </summary>
    private double RunFrame()
    {
        if (_disabled)
        {
            return 0;
        }

        try
        {
            double probability = RunFrameCore();
            _consecutiveFailures = 0;
            return probability;
        }
        catch (Exception ex)
        {
            // Only consecutive failures count; one success resets the counter, so intermittent
            // errors never disable the detector.
            _consecutiveFailures++;
            AppLogger.Warn($"[VAD] Silero inference gagal ({_consecutiveFailures}/{MaxConsecutiveFailures}): {ex.Message}", ex);
            if (_consecutiveFailures >= MaxConsecutiveFailures)
            {
                _disabled = true;
                AppLogger.Warn("[VAD] Silero VAD dinonaktifkan setelah kegagalan berulang; beralih ke RMS VAD.");
            }

            // A failed frame counts as non-speech.
            return 0;
        }
    }

    private double RunFrameCore()
    {
        // input = [context | frame] (576 samples), state = recurrent.
        Array.Copy(_context, 0, _input, 0, ContextSamples);
        Array.Copy(_frame, 0, _input, ContextSamples, FrameSamples);

        // The tensors wrap the reused arrays, so the state array must not change until Run
        // returns.
        DenseTensor<float> inputTensor = new(_input.AsMemory(), [1, ContextSamples + FrameSamples]);
        DenseTensor<float> stateTensor = new(_state.AsMemory(), [2, 1, 128]);
        // The sample rate is passed as a scalar tensor with an empty shape.
        DenseTensor<long> srTensor = new(new long[] { SampleRate }.AsMemory(), Array.Empty<int>());

        List<NamedOnnxValue> inputs =
        [
            NamedOnnxValue.CreateFromTensor("input", inputTensor),
            NamedOnnxValue.CreateFromTensor("state", stateTensor),
            NamedOnnxValue.CreateFromTensor("sr", srTensor),
        ];

        double probability = 0;
        using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = _session.Run(inputs))
        {
            foreach (DisposableNamedOnnxValue output in results)
            {
                if (output.Name == "output")
                {
                    float[] values = output.AsTensor<float>().ToArray();
                    if (values.Length > 0)
                    {
                        probability = values[0];
                    }
                }
                else if (output.Name == "stateN")
                {
                    float[] values = output.AsTensor<float>().ToArray();
                    // The state is copied back so the next frame continues the recurrence; a
                    // missing stateN output leaves the old state in place.
                    Array.Copy(values, _state, Math.Min(values.Length, StateElements));
                }
            }
        }

        // Carry the most recent 64 samples forward as the next frame's context.
        Array.Copy(_frame, FrameSamples - ContextSamples, _context, 0, ContextSamples);
        return probability;
    }

    /// <inheritdoc />
    public void Reset()
    {
        lock (_lock)
        {
            _pending.Clear();
            Array.Clear(_context, 0, _context.Length);
            Array.Clear(_state, 0, _state.Length);
            // _disabled is not cleared, so once Silero is disabled it stays disabled even after
            // Reset.
            _consecutiveFailures = 0;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _session.Dispose();
    }
}
