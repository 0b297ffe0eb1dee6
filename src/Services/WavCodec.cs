using System;
using System.Buffers.Binary;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Helper terpusat untuk memproduksi (RIFF/WAV 44 byte header) dan membongkar
/// (ekstrak PCM mentah di belakang header) file WAV.
/// </summary>
public static class WavCodec
{
    /// <summary>
    /// Membuat file WAV lengkap (RIFF + fmt  + data) dari PCM mentah.
    /// </summary>
    public static byte[] BuildWavFile(byte[] pcmData, int sampleRate = AudioFormat.TargetSampleRate, short channels = AudioFormat.TargetChannels, short bitsPerSample = AudioFormat.TargetBitsPerSample)
    {
        int subchunk2Size = pcmData.Length;
        // RIFF size excludes the 8-byte RIFF header: 44 − 8 = 36 plus the data length.
        int chunkSize = 36 + subchunk2Size;
        // 16000 Hz, mono, 16-bit gives 16000 × 1 × 2 = 32000 bytes per second.
        int byteRate = sampleRate * channels * (bitsPerSample / 8);
        short blockAlign = (short)(channels * (bitsPerSample / 8));

        byte[] wav = new byte[44 + subchunk2Size];
        Span<byte> span = wav;

        "RIFF"u8.CopyTo(span[..4]);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4, 4), chunkSize);
        "WAVE"u8.CopyTo(span.Slice(8, 4));
        "fmt "u8.CopyTo(span.Slice(12, 4));
        // fmt chunk size 16 with format tag 1 marks plain PCM.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16, 4), 16);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(20, 2), 1);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(22, 2), channels);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(24, 4), sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(28, 4), byteRate);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(32, 2), blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(span.Slice(34, 2), bitsPerSample);
        "data"u8.CopyTo(span.Slice(36, 4));
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(40, 4), subchunk2Size);

        Buffer.BlockCopy(pcmData, 0, wav, 44, subchunk2Size);
        return wav;
    }

    /// <summary>
    /// Mengekstrak blok PCM mentah dari file WAV standar. Jika input bukan WAV valid /
    /// tidak mengandung chunk "data", fungsi ini mengembalikan input apa adanya (fallback
    /// aman untuk kasus rekaman bersih/edge-case).
    /// </summary>
    public static byte[] ExtractPcm(byte[] wav)
    {
        // Input of 44 bytes or fewer returns empty, including raw PCM that short.
        if (wav == null || wav.Length <= 44)
        {
            return Array.Empty<byte>();
        }

        // Bukan WAV (langsung PCM) -> pakai apa adanya.
        if (wav[0] != 'R' || wav[1] != 'I' || wav[2] != 'F' || wav[3] != 'F')
        {
            // Non-RIFF input is returned as the same array, not a copy.
            return wav;
        }

        // Defaults assume a 44-byte header if no data chunk is found.
        int dataOffset = 44;
        int dataLength = wav.Length - 44;

        // Telusuri chunk standar dari offset 12 agar tahan terhadap LIST/INFO header tambahan.
        int offset = 12;
        while (offset + 8 <= wav.Length)
        {
            int chunkSize = BitConverter.ToInt32(wav, offset + 4);
            string chunkId = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            if (chunkId == "data")
            {
                dataOffset = offset + 8;
                // Read as unsigned and clamped, so a declared size larger than the file (or the
                // all-ones "unknown length" of a streamed WAV) reads to the end and no further.
                dataLength = (int)Math.Min((uint)chunkSize, (uint)(wav.Length - dataOffset));
                break;
            }

            // Chunks are padded to even length, so an odd size skips one extra byte.
            offset += 8 + chunkSize + (chunkSize % 2);
        }

        if (dataLength <= 0 || dataOffset >= wav.Length)
        {
            return Array.Empty<byte>();
        }

        byte[] pcm = new byte[dataLength];
        Buffer.BlockCopy(wav, dataOffset, pcm, 0, dataLength);
        return pcm;
    }
}
