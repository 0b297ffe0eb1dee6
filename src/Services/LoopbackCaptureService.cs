/*
 * Turns WASAPI loopback audio into the canonical mono 16-bit PCM and segments it into utterances
 * with a voice detector. Each capture callback feeds a buffered provider that is downmixed and
 * resampled, then read out in 100 ms blocks into ProcessPcm, which cuts fixed frames under a lock.
 * ProcessFrame keeps a short pre-roll while silent and opens an utterance on the first speech
 * frame. It closes the utterance after enough trailing silence, or cuts it at the maximum length.
 * Stop clears all segmenter state and the detector, and reports the end of any open utterance.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Menangkap audio yang diputar PC (WASAPI loopback), mengubahnya ke format kanonik
/// <see cref="AudioFormat"/> dan memotongnya menjadi ucapan dengan <see cref="IVadDetector"/>.
/// Tiap ucapan dikirim sebagai WAV lewat <see cref="OnUtterance"/>.
/// </summary>
public sealed class LoopbackCaptureService : IDisposable
{
    /// <summary>32 ms frame of 512 samples, the unit the detector is asked about.</summary>
    public const int FrameBytes = 512 * AudioFormat.TargetBytesPerSample;

    private readonly IVadDetector _vad;
    private readonly int _minBytes;
    private readonly int _maxBytes;
    private readonly int _silenceFlushBytes;
    private readonly object _lock = new();
    private readonly List<byte> _pending = new();
    private readonly List<byte> _preRoll = new();
    private readonly List<byte> _utterance = new();
    /// <summary>100 ms of converted audio, reused by every capture callback (all on the capture thread).</summary>
    private readonly byte[] _readBuffer = new byte[AudioFormat.Pcm16kByteRate / 10];
    private bool _inUtterance;
    private int _trailingSilenceBytes;

    private WasapiLoopbackCapture? _capture;
    private BufferedWaveProvider? _captured;
    private IWaveProvider? _converted;

    /// <summary>Satu ucapan selesai, sebagai file WAV 16 kHz mono 16-bit.</summary>
    public event Action<byte[]>? OnUtterance;

    /// <summary>True saat ucapan lawan bicara mulai, false saat selesai.</summary>
    public event Action<bool>? OnSpeechActivityChanged;

    public event Action<string>? OnStatusChanged;

    public bool IsCapturing => _capture is not null;

    public LoopbackCaptureService(IVadDetector vad, AppConfig config)
    {
        _vad = vad ?? throw new ArgumentNullException(nameof(vad));
        // Durations become byte counts of converted audio once here, so the segment checks compare
        // byte totals; the int cast drops any fractional byte.
        _minBytes = (int)(config.MinBufferSeconds * AudioFormat.Pcm16kByteRate);
        _maxBytes = (int)(config.MaxBufferSeconds * AudioFormat.Pcm16kByteRate);
        _silenceFlushBytes = (int)(config.SilenceFlushSeconds * AudioFormat.Pcm16kByteRate);
    }

    public void Start()
    {
        // Start does nothing while capture is running.
        if (_capture is not null) return;
        try
        {
            _capture = new WasapiLoopbackCapture();
            // With ReadFully off, Read returns 0 once the buffer runs dry, which ends the read
            // loop in Capture_DataAvailable; overflowing input is dropped instead of throwing.
            _captured = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
            ISampleProvider samples = _captured.ToSampleProvider();
            // Mono passes through and stereo is mixed down; any other channel count keeps only the
            // first input channel.
            samples = samples.WaveFormat.Channels switch
            {
                1 => samples,
                2 => new StereoToMonoSampleProvider(samples),
                _ => new MultiplexingSampleProvider(new[] { samples }, 1),
            };
            _converted = new SampleToWaveProvider16(new WdlResamplingSampleProvider(samples, AudioFormat.TargetSampleRate));
            _capture.DataAvailable += Capture_DataAvailable;
            _capture.RecordingStopped += (s, e) =>
            {
                if (e.Exception is not null) AppLogger.Warn($"[Loopback] Capture berhenti dengan error: {e.Exception.Message}", e.Exception);
            };
            _capture.StartRecording();
            OnStatusChanged?.Invoke("🎧 Mendengarkan audio lawan bicara...");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[Loopback] Gagal memulai capture: {ex.Message}", ex);
            OnStatusChanged?.Invoke($"❌ Gagal menangkap audio speaker: {ex.Message}");
            // Stop undoes a partial setup, so IsCapturing reads false and a later Start can try
            // again.
            Stop();
        }
    }

    public void Stop()
    {
        WasapiLoopbackCapture? capture = _capture;
        // The field is cleared before stopping, so IsCapturing turns false at once even if
        // StopRecording throws.
        _capture = null;
        try
        {
            capture?.StopRecording();
            capture?.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Loopback] Gagal menghentikan capture: " + ex.Message);
        }

        // Reset happens under the same lock as ProcessPcm, so it cannot interleave with frame
        // processing.
        lock (_lock)
        {
            bool wasActive = _inUtterance;
            _pending.Clear();
            _preRoll.Clear();
            _utterance.Clear();
            _inUtterance = false;
            _trailingSilenceBytes = 0;
            _vad.Reset();
            // False is raised only when an utterance was open, so start and end notifications stay
            // paired.
            if (wasActive) OnSpeechActivityChanged?.Invoke(false);
        }
    }

    private void Capture_DataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_captured is null || _converted is null) return;
        _captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
        int read;
        // Drains all converted audio available now in blocks of up to 100 ms; any remainder
        // shorter than a frame waits in _pending.
        while ((read = _converted.Read(_readBuffer, 0, _readBuffer.Length)) > 0)
        {
            ProcessPcm(_readBuffer.AsSpan(0, read));
        }
    }

    /// <summary>
    /// Segmenter: memotong PCM 16 kHz mono 16-bit menjadi frame 32 ms, menanyakan VAD tiap frame,
    /// dan mengeluarkan ucapan (pre-roll + ucapan + hening penutup) sebagai WAV.
    /// </summary>
    public void ProcessPcm(ReadOnlySpan<byte> pcm)
    {
        lock (_lock)
        {
            // Leftover bytes carry over between calls, so blocks need not be frame multiples; with
            // 1,024-byte frames, 3,200 bytes gives three frames and keeps 128 bytes.
            _pending.AddRange(pcm.ToArray());
            while (_pending.Count >= FrameBytes)
            {
                byte[] frame = _pending.GetRange(0, FrameBytes).ToArray();
                _pending.RemoveRange(0, FrameBytes);
                ProcessFrame(frame);
            }
        }
    }

    private void ProcessFrame(byte[] frame)
    {
        bool speech = _vad.IsSpeech(frame, AdaptiveAudioChunker.ComputeRms(frame, 0, frame.Length));
        if (!_inUtterance)
        {
            if (!speech)
            {
                _preRoll.AddRange(frame);
                // Trimmed from the front to the newest 200 ms, so audio just before the first
                // speech frame is included when an utterance opens.
                if (_preRoll.Count > AudioFormat.PreRollBytes200ms) _preRoll.RemoveRange(0, _preRoll.Count - AudioFormat.PreRollBytes200ms);
                return;
            }

            _inUtterance = true;
            _utterance.AddRange(_preRoll);
            _preRoll.Clear();
            OnSpeechActivityChanged?.Invoke(true);
        }

        _utterance.AddRange(frame);
        // A speech frame resets the silence count; silent frames inside an utterance are still
        // kept in it.
        _trailingSilenceBytes = speech ? 0 : _trailingSilenceBytes + frame.Length;

        // The length cut is checked first, so an utterance at maximum length is cut even during
        // silence. The utterance then stays open with the 200 ms overlap as its start.
        if (_utterance.Count >= _maxBytes)
        {
            // Hard cut: the next utterance repeats the last 200 ms so no word is lost at the cut.
            byte[] overlap = _utterance.GetRange(_utterance.Count - AudioFormat.OverlapBytes200ms, AudioFormat.OverlapBytes200ms).ToArray();
            RaiseUtterance();
            _utterance.AddRange(overlap);
        }
        else if (_trailingSilenceBytes >= _silenceFlushBytes && _utterance.Count >= _minBytes)
        {
            RaiseUtterance();
            _inUtterance = false;
            OnSpeechActivityChanged?.Invoke(false);
        }
    }

    private void RaiseUtterance()
    {
        // Raised inside the lock on the capture thread, so handlers finish before the next frame
        // is processed.
        byte[] wav = WavCodec.BuildWavFile(_utterance.ToArray());
        _utterance.Clear();
        _trailingSilenceBytes = 0;
        OnUtterance?.Invoke(wav);
    }

    /// <summary>
    /// Dispose is just Stop, so calling it after Stop or more than once only clears already-empty
    /// state.
    /// </summary>
    public void Dispose() => Stop();
}
