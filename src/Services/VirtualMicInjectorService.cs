/*
 * Plays WAV or MP3 bytes through DirectSound to an output device chosen at construction: the first
 * device whose description names a virtual audio cable, otherwise the default playback device.
 * InjectAudioAsync serializes playback with a one-slot semaphore, so concurrent calls queue and
 * play one after another. Each call decodes, plays, then waits for the stop event or a timeout
 * before raising its completion event. DetectVirtualCableDevice can be called again to rescan.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Layanan injeksi audio ke VB-Audio Virtual Cable melalui DirectSound.
/// Jika CABLE Input tidak ditemukan, audio diputar ke speaker default sebagai preview.
/// </summary>
public class VirtualMicInjectorService : IDisposable
{
    /// <summary>
    /// Null only before the first scan; playback falls back to the default device when it is null.
    /// </summary>
    private Guid? _virtualCableGuid;
    public bool IsVirtualCableInstalled { get; private set; }
    public string ActiveDeviceName => _activeDeviceName;
    public bool IsInjecting { get; private set; }

    public event Action<string>? OnInjectionStarted;
    public event Action<TimeSpan>? OnInjectionCompleted;
    public event Action<string>? OnStatusChanged;

    private string _activeDeviceName = "Default Playback Device";
    private readonly SemaphoreSlim _playbackLock = new SemaphoreSlim(1, 1);

    public VirtualMicInjectorService()
    {
        // Status events raised during construction have no subscribers yet, so callers must read
        // the properties or rescan after subscribing.
        DetectVirtualCableDevice();
    }

    /// <summary>
    /// Mendeteksi keberadaan perangkat VB-Audio di antara perangkat DirectSound.
    /// Mencari 'CABLE Input' (render/playback device) milik VB-Cable.
    /// </summary>
    public void DetectVirtualCableDevice()
    {
        try
        {
            // Cari perangkat output yang mengandung "CABLE Input" atau "VB-Audio"
            var cableDevice = DirectSoundOut.Devices
                .FirstOrDefault(d => d.Description.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase) || 
                                     d.Description.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase) ||
                                     d.Description.Contains("Virtual Cable", StringComparison.OrdinalIgnoreCase));

            if (cableDevice != null)
            {
                _virtualCableGuid = cableDevice.Guid;
                _activeDeviceName = cableDevice.Description;
                IsVirtualCableInstalled = true;
                OnStatusChanged?.Invoke($"✅ Virtual Mic Terhubung: {_activeDeviceName}");
            }
            else
            {
                // Fallback ke perangkat default jika VB-Cable tidak ditemukan
                _virtualCableGuid = DirectSoundOut.DSDEVID_DefaultPlayback;
                _activeDeviceName = "Monitor (Speaker Default) - VB-Cable Belum Terpasang";
                IsVirtualCableInstalled = false;
                OnStatusChanged?.Invoke("ℹ\uFE0F CABLE Input belum terdeteksi. Audio diputar ke Speaker sebagai preview.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[VirtualMicInjector] Device scan error: {ex.Message}", ex);
            // On a scan error the previous device name is kept and no status event is raised.
            _virtualCableGuid = DirectSoundOut.DSDEVID_DefaultPlayback;
            IsVirtualCableInstalled = false;
        }
    }

    /// <summary>
    /// Menginjeksikan audio WAV/MP3 melalui DirectSound 
    /// ke jalur khusus VB-Audio Virtual Cable.
    /// </summary>
    public async Task<bool> InjectAudioAsync(byte[] audioData, float volume = 1.0f)
    {
        // Empty input returns false without taking the lock or raising any event.
        if (audioData == null || audioData.Length == 0) return false;

        // Waits without timeout or cancellation until the previous playback releases the slot.
        await _playbackLock.WaitAsync();
        var startTime = DateTime.UtcNow;
        IsInjecting = true;
        OnInjectionStarted?.Invoke(_activeDeviceName);

        try
        {
            using var ms = new MemoryStream(audioData);
            WaveStream sourceReader;

            // Deteksi format berdasarkan magic bytes
            if (audioData.Length > 4 && audioData[0] == 0x52 && audioData[1] == 0x49 && audioData[2] == 0x46 && audioData[3] == 0x46)
            {
                sourceReader = new WaveFileReader(ms);
            }
            else
            {
                sourceReader = new Mp3FileReader(ms); // Fallback decode MP3
            }

            using (sourceReader)
            {
                var sampleProvider = sourceReader.ToSampleProvider();
                var waveProvider = new NAudio.Wave.SampleProviders.SampleToWaveProvider(sampleProvider);

                using (var outputDevice = new DirectSoundOut(_virtualCableGuid ?? DirectSoundOut.DSDEVID_DefaultPlayback))
                {
                    var tcs = new TaskCompletionSource<bool>();

                    // TrySetResult tolerates the stop event firing more than once.
                    outputDevice.PlaybackStopped += (s, e) => tcs.TrySetResult(true);

                    outputDevice.Init(waveProvider);
                    outputDevice.Play();

                    // Tunggu hingga audio selesai diputar atau batas timeout maksimal tercapai
                    int estimatedDurationMs = (int)(sourceReader.TotalTime.TotalMilliseconds + 2500);
                    await Task.WhenAny(tcs.Task, Task.Delay(estimatedDurationMs));

                    // Stop runs after either outcome; a failure here is only logged and does not
                    // fail the injection.
                    try { outputDevice.Stop(); } catch (Exception ex) { AppLogger.Debug($"[VirtualMicInjector] Gagal menghentikan player: {ex.Message}"); }
                }
            }

            // Measured from after the lock was acquired, so it covers decoding and playback,
            // including the padding when the timeout fired.
            var duration = DateTime.UtcNow - startTime;
            OnInjectionCompleted?.Invoke(duration);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[VirtualMicInjector] Playback error: {ex.Message}", ex);
            OnStatusChanged?.Invoke($"❌ Gagal injeksi audio: {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on success and on error alike, so a failed playback never leaves the lock held
            // or the flag set.
            IsInjecting = false;
            _playbackLock.Release();
        }
    }

    public void Dispose()
    {
        _playbackLock.Dispose();
    }
}
