/*
 * Records the microphone between StartTalk and StopTalk into an in-memory PCM buffer and reports
 * an RMS level for each captured block. On stop, it wraps the bytes in a WAV header and raises
 * OnAudioRecorded. StartTalk refuses to record while IsLoopbackAudioActive is set. The capture
 * callback and the start and stop calls share _pcmBuffer and _isRecording under _bufferLock.
 * Recordings under 400 ms or 12000 bytes are dropped with a status message. If no input device
 * exists at construction, _waveIn stays null: StartTalk still returns true, and StopTalk then
 * drops the empty recording as too short.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace SpeechTranslatorHUD.Services;

public class PushToTalkMicrophoneService : IDisposable
{
    /// <summary>
    /// Null when no device was found or initialisation threw; every later use goes through the
    /// null-conditional operator.
    /// </summary>
    private WaveIn? _waveIn;
    private bool _isRecording;
    private DateTime _recordingStartTime;

    public PushToTalkState CurrentState { get; private set; }
    /// <summary>
    /// Read only in StartTalk, so setting it during a recording does not stop that recording.
    /// </summary>
    public bool IsLoopbackAudioActive { get; set; } // True if the interlocutor is speaking (loopback is active)

    public event Action<byte[], TimeSpan>? OnAudioRecorded; // tuple: WAV bytes, duration
    public event Action<float>? OnMicVolumeLevel;
    public event Action<string>? OnStatusChanged;
    public event Action? OnBlockedByMutualExclusion;

    private readonly MemoryStream _pcmBuffer = new();
    private readonly object _bufferLock = new();

    /// <param name="onStatusChanged">Subscribed to OnStatusChanged before the microphone is
    /// opened, so a missing or failing device is reported.</param>
    public PushToTalkMicrophoneService(Action<string>? onStatusChanged = null)
    {
        // Subscribed before InitializeWaveIn runs, so the "no microphone" and init-failure
        // messages reach the caller.
        OnStatusChanged += onStatusChanged;
        InitializeWaveIn();
    }

    private void InitializeWaveIn()
    {
        try
        {
            // Check if microphone is available
            if (WaveIn.DeviceCount == 0)
            {
                OnStatusChanged?.Invoke("⚠️ Tidak ada mikrofon fisik yang terdeteksi di perangkat.");
                return;
            }

            // The capture format comes from the shared AudioFormat constants, so the WAV header
            // built in StopTalk describes the same format. With 40 ms buffers, DataAvailable fires
            // about 25 times per second.
            _waveIn = new WaveIn
            {
                WaveFormat = new WaveFormat(AudioFormat.TargetSampleRate, AudioFormat.TargetBitsPerSample, AudioFormat.TargetChannels),
                BufferMilliseconds = 40
            };

            _waveIn.DataAvailable += WaveIn_DataAvailable;
            // A capture error is only logged; CurrentState and _isRecording are not reset here.
            _waveIn.RecordingStopped += (s, e) =>
            {
                if (e.Exception is not null)
                {
                    AppLogger.Warn($"[PTT Mic] Recording stopped with error: {e.Exception.Message}", e.Exception);
                }
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[PTT Mic] Init error: {ex.Message}", ex);
            OnStatusChanged?.Invoke($"❌ Gagal inisialisasi mic: {ex.Message}");
        }
    }

    public bool StartTalk()
    {
        // A blocked start leaves the buffer and the state untouched and reports the block through
        // both events.
        if (IsLoopbackAudioActive)
        {
            OnBlockedByMutualExclusion?.Invoke();
            OnStatusChanged?.Invoke("🔒 Mic ditahan: Lawan bicara sedang berbicara di speaker!");
            return false;
        }

        lock (_bufferLock)
        {
            // Clearing and arming under the lock keeps bytes from an earlier recording out of this
            // one.
            _pcmBuffer.SetLength(0);
            _isRecording = true;
            _recordingStartTime = DateTime.UtcNow;
            CurrentState = PushToTalkState.Recording;
        }

        try
        {
            _waveIn?.StartRecording();
            OnStatusChanged?.Invoke("🔴 Merekam suara Anda (Lepas tombol untuk menerjemahkan)...");
            return true;
        }
        catch (Exception ex)
        {
            // Rolls the state back so a later StopTalk returns early instead of processing an
            // empty buffer.
            AppLogger.Error($"[PTT Mic] StartRecording failed: {ex.Message}", ex);
            CurrentState = PushToTalkState.Idle;
            _isRecording = false;
            return false;
        }
    }

    public void StopTalk()
    {
        byte[] audioBytes;
        TimeSpan recordedDuration;

        lock (_bufferLock)
        {
            // A repeated StopTalk, or a stop with no start, returns here without raising any
            // event.
            if (!_isRecording)
            {
                return;
            }

            _isRecording = false;
            recordedDuration = DateTime.UtcNow - _recordingStartTime;
            // The bytes are copied and the buffer emptied under the lock. Blocks that arrive after
            // _isRecording is cleared are ignored by the capture handler.
            audioBytes = _pcmBuffer.ToArray();
            _pcmBuffer.SetLength(0);
            CurrentState = PushToTalkState.Processing;
        }

        try
        {
            _waveIn?.StopRecording();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[PTT Mic] Gagal menghentikan recording: " + ex.Message);
        }

        // Both the wall-clock time and the byte count must pass; a failure on either sets Idle and
        // raises no OnAudioRecorded.
        if (recordedDuration.TotalMilliseconds < 400 || audioBytes.Length < 12000)
        {
            // Too short, cancel
            CurrentState = PushToTalkState.Idle;
            OnStatusChanged?.Invoke("⚡ Bicara terlalu singkat (dibatalkan).");
            return;
        }

        // Wrap in WAV RIFF format
        byte[] wavFile = CreateWavHeader(audioBytes, AudioFormat.TargetSampleRate, AudioFormat.TargetBitsPerSample, AudioFormat.TargetChannels);
        
        // The state returns to Idle before the event, so a handler sees Idle even though
        // processing continues downstream.
        CurrentState = PushToTalkState.Idle; // Return to idle locally before processing pipeline takes over
        OnAudioRecorded?.Invoke(wavFile, recordedDuration);
    }

    private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
    {
        // Blocks that arrive while no recording is active are discarded and produce no volume
        // report.
        if (!_isRecording || e.BytesRecorded == 0)
        {
            return;
        }

        lock (_bufferLock)
        {
            _pcmBuffer.Write(e.Buffer, 0, e.BytesRecorded);
        }

        // Compute local microphone RMS
        float sum = 0;
        // Each sample is read as two bytes, matching the 16-bit capture format.
        int sampleCount = e.BytesRecorded / 2;
        for (int i = 0; i < e.BytesRecorded; i += 2)
        {
            // Little-endian assembly: bytes 0x00, 0x80 give -32768, which normalises to -1.0.
            short sample = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
            float normalized = sample / 32768f;
            sum += normalized * normalized;
        }

        // RMS is the square root of the mean squared sample; a block of samples all at 16384 gives
        // 0.5.
        float rms = sampleCount > 0 ? MathF.Sqrt(sum / sampleCount) : 0;
        OnMicVolumeLevel?.Invoke(rms);
    }

    private static byte[] CreateWavHeader(byte[] pcmData, int sampleRate, short bitsPerSample, short channels)
    {
        // For example, 16000 Hz mono 16-bit gives a byteRate of 16000 * 1 * 16 / 8 = 32000 and a
        // blockAlign of 2.
        int byteRate = sampleRate * channels * bitsPerSample / 8;
        short blockAlign = (short)(channels * bitsPerSample / 8);
        int chunkSize = pcmData.Length;
        // The RIFF size counts everything after its own 8 bytes: 44 + n - 8 = 36 + n.
        int totalChunkSize = 36 + chunkSize;

        byte[] buf = new byte[44 + chunkSize];

        // "RIFF"
        buf[0] = 0x52; // R
        buf[1] = 0x49; // I
        buf[2] = 0x46; // F
        buf[3] = 0x46; // F
        BitConverter.GetBytes(totalChunkSize).CopyTo(buf, 4);

        // "WAVE"
        buf[8] = 0x57;  // W
        buf[9] = 0x41;  // A
        buf[10] = 0x56; // V
        buf[11] = 0x45; // E

        // "fmt "
        buf[12] = 0x66; // f
        buf[13] = 0x6D; // m
        buf[14] = 0x74; // t
        buf[15] = 0x20; // space
        // A PCM fmt chunk is 16 bytes long, and format tag 1 marks uncompressed PCM.
        BitConverter.GetBytes(16).CopyTo(buf, 16);
        BitConverter.GetBytes((short)1).CopyTo(buf, 20); // PCM
        BitConverter.GetBytes(channels).CopyTo(buf, 22);
        BitConverter.GetBytes(sampleRate).CopyTo(buf, 24);
        BitConverter.GetBytes(byteRate).CopyTo(buf, 28);
        BitConverter.GetBytes(blockAlign).CopyTo(buf, 32);
        BitConverter.GetBytes(bitsPerSample).CopyTo(buf, 34);

        // "data"
        buf[36] = 0x64; // d
        buf[37] = 0x61; // a
        buf[38] = 0x74; // t
        buf[39] = 0x61; // a
        // The data chunk length is the raw PCM byte count; the samples follow from offset 44.
        BitConverter.GetBytes(chunkSize).CopyTo(buf, 40);

        Array.Copy(pcmData, 0, buf, 44, chunkSize);
        return buf;
    }

    public void Dispose()
    {
        try
        {
            // The flag is cleared first so that blocks arriving during shutdown are not appended
            // to a buffer about to be disposed.
            _isRecording = false;
            _waveIn?.StopRecording();
            _waveIn?.Dispose();
            _pcmBuffer.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[PTT Mic] Kesalahan saat dispose: " + ex.Message);
        }
    }
}
