namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Format audio kanonik untuk seluruh pipeline (VAD, deteksi wake word, transkripsi
/// Whisper): PCM 16-bit, mono, 16 kHz, little-endian.
///
/// Dipusatkan di sini agar producer dan consumer audio tidak pernah diam-diam
/// mengasumsikan format yang berbeda.
/// </summary>
public static class AudioFormat
{
    /// <summary>Sample rate target dalam Hz.</summary>
    public const int TargetSampleRate = 16000;

    /// <summary>Jumlah channel target (mono).</summary>
    public const short TargetChannels = 1;

    /// <summary>Sampel target dalam bit.</summary>
    public const short TargetBitsPerSample = 16;

    /// <summary>Byte per sampel PCM 16-bit.</summary>
    public const int TargetBytesPerSample = TargetBitsPerSample / 8;

    /// <summary>Laju byte PCM 16kHz mono 16-bit: 16000 sampel/detik * 2 byte = 32000 byte/detik.</summary>
    public const int Pcm16kByteRate = TargetSampleRate * TargetChannels * TargetBytesPerSample;

    /// <summary>Ukuran pre-roll dalam byte: 200 ms * Pcm16kByteRate(32 byte/ms) = 6400 byte.</summary>
    public const int PreRollBytes200ms = Pcm16kByteRate / 5;

    /// <summary>Ukuran overlap byte: 200 ms * Pcm16kByteRate(32 byte/ms) = 6400 byte.</summary>
    public const int OverlapBytes200ms = Pcm16kByteRate / 5;
}
