using System;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// State FSM Push-to-Talk.
/// </summary>
public enum PushToTalkState
{
    /// <summary>Siap menerima instruksi baru.</summary>
    Idle,

    /// <summary>Sedang merekam dari mikrofon (key ditahan).</summary>
    Recording,

    /// <summary>Sudah dilepas; menunggu respons dari backend sampai timeout.</summary>
    Processing
}

/// <summary>
/// Level log dasar untuk <see cref="AppLogger"/>.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Ordered from least to most severe.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error
}

/// <summary>
/// Interface pembaca keadaan tombol fisik.
/// </summary>
public interface IKeyStateProvider
{
    /// <summary>
    /// Mengembalikan <see langword="true"/> bila tombol dengan kode virtual-key
    /// <paramref name="virtualKey"/> sedang ditekan.
    /// </summary>
    bool IsKeyDown(int virtualKey);
}

/// <summary>
/// Interface detektor suara (Voice Activity Detection). Memisahkan logika deteksi
/// dari konsumen pipeline sehingga implementasinya bisa diganti tanpa mengubah consumer.
///
/// Kontrak: menerima PCM mentah 16-bit little-endian dengan panjang genap, mono,
/// 16 kHz (<see cref="AudioFormat.TargetSampleRate"/>), plus nilai RMS yang sudah
/// dihitung oleh pemanggil (menghindari komputasi ganda). Mengembalikan
/// <see langword="true"/> jika bingkai tersebut dianggap berisi ucapan manusia.
/// </summary>
public interface IVadDetector : IDisposable
{
    /// <summary>
    /// Nama detector yang dipakai (untuk log/diagnostik), mis. "RMS" atau "Silero".
    /// </summary>
    string Name { get; }

    /// <returns>Benar jika bingkai ini dianggap ucapan.</returns>
    bool IsSpeech(ReadOnlySpan<byte> pcm16kMono16Bit, double rms);

    /// <summary>Mengatur ulang state internal saat sesi recording berakhir.</summary>
    void Reset();
}
