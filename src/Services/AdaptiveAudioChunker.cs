using System;
using System.Collections.Generic;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// A byte range into the PCM buffer given to Split; CutAtSilence is false for hard cuts and for the
/// final remainder.
/// </summary>
public readonly struct AudioChunk
{
    public int OffsetBytes { get; }
    public int LengthBytes { get; }
    public bool CutAtSilence { get; }

    public AudioChunk(int offsetBytes, int lengthBytes, bool cutAtSilence)
    {
        OffsetBytes = offsetBytes;
        LengthBytes = lengthBytes;
        CutAtSilence = cutAtSilence;
    }
}

public class AdaptiveAudioChunker
{
    public int SampleRate { get; set; } = AudioFormat.TargetSampleRate;
    public short Channels { get; set; } = AudioFormat.TargetChannels;
    public short BitsPerSample { get; set; } = AudioFormat.TargetBitsPerSample;
    public double MaxChunkSeconds { get; set; } = 30.0;
    public double MinChunkSeconds { get; set; } = 6.0;
    public double SilenceSearchWindowSeconds { get; set; } = 3.0;
    public double FrameMs { get; set; } = 20.0;
    public double SilenceRmsThreshold { get; set; } = 0.004;
    public double OverlapSeconds { get; set; } = 0.2;

    /// <summary>
    /// Bytes per second of audio; 16 kHz mono 16-bit gives 16000 * 1 * 2 = 32000.
    /// </summary>
    public int ByteRate => SampleRate * Channels * (BitsPerSample / 8);

    public IReadOnlyList<AudioChunk> Split(byte[] pcm)
    {
        var chunks = new List<AudioChunk>();
        if (pcm == null || pcm.Length == 0) return chunks;

        // With defaults: 30 s is 960000 bytes, 6 s is 192000, the 3 s window is 96000, and the 0.2
        // s overlap is 6400.
        int maxChunkBytes = AlignEven((int)(MaxChunkSeconds * ByteRate));
        int minChunkBytes = AlignEven((int)(MinChunkSeconds * ByteRate));
        int searchWindowBytes = AlignEven((int)(SilenceSearchWindowSeconds * ByteRate));
        int overlapBytes = AlignEven((int)(OverlapSeconds * ByteRate));

        // convert frame ms to byte length and keep it even (16-bit)
        int frameBytes = AlignEven((int)(FrameMs / 1000.0 * ByteRate));
        // A frame under one sample would make ComputeRms return 0 and look like perfect silence,
        // so it is clamped to one 16-bit sample.
        if (frameBytes < 2) frameBytes = 2;

        int totalBytes = pcm.Length;
        int globalOffset = 0;

        while (globalOffset < totalBytes)
        {
            int remainingBytes = totalBytes - globalOffset;
            // The last piece is emitted whole even when it is shorter than MinChunkSeconds.
            if (remainingBytes <= maxChunkBytes)
            {
                // Sisa audio cukup masuk ke dalam satu chunk (maks 30 detik)
                chunks.Add(new AudioChunk(globalOffset, remainingBytes, false));
                break;
            }

            // Batas maksimal kita coba (30s)
            int targetCutIndex = globalOffset + maxChunkBytes;

            // Batas minimal (agar tidak memotong menjadi chunk yang terlalu pendek, misal < 6s)
            int minCutIndex = globalOffset + minChunkBytes;

            // Mulai pencarian silence di jendela akhir 
            int searchStart = Math.Max(minCutIndex, targetCutIndex - searchWindowBytes);
            // Pastikan searchStart sejajar genap
            searchStart = AlignEven(searchStart);

            // Only the quietest frame in the window counts; ties keep the earliest one because the
            // comparison is strict.
            int bestSilenceOffset = -1;
            double minRms = double.MaxValue;

            // Cari titik silence di dalam jendela
            for (int scanOffset = searchStart; scanOffset + frameBytes <= targetCutIndex; scanOffset += frameBytes)
            {
                double frameRms = ComputeRms(pcm, scanOffset, frameBytes);
                if (frameRms < minRms)
                {
                    minRms = frameRms;
                    bestSilenceOffset = scanOffset;
                }
            }

            int cutOffset;
            bool cutAtSilence = false;

            // A cut is made at silence only when the quietest frame is below the threshold;
            // otherwise the chunk runs the full maximum length.
            if (bestSilenceOffset > globalOffset && minRms < SilenceRmsThreshold)
            {
                // Silence ditemukan di zona aman
                cutOffset = bestSilenceOffset;
                cutAtSilence = true;
            }
            else
            {
                // Tidak ada silence kuat, cut keras di target maksimal
                cutOffset = targetCutIndex;
            }

            // Keeps every offset on a 16-bit sample boundary so the next chunk does not start
            // mid-sample.
            cutOffset = AlignEven(cutOffset);
            int chunkLength = cutOffset - globalOffset;

            // Pastikan chunk tidak 0 byte untuk menghindari infinite loop
            if (chunkLength <= 0)
            {
                chunks.Add(new AudioChunk(globalOffset, remainingBytes, false));
                break;
            }

            chunks.Add(new AudioChunk(globalOffset, chunkLength, cutAtSilence));

            // Geser offset untuk chunk berikutnya
            int nextGlobalOffset = cutOffset;

            // Hard cuts step back by the overlap so the next chunk repeats the audio around the
            // cut; silence cuts need no overlap.
            if (!cutAtSilence && overlapBytes > 0)
            {
                // Jika terpotong keras (tengah suara), mundurkan sedikit untuk mengambil subtitle overlap
                nextGlobalOffset = AlignEven(cutOffset - overlapBytes);
            }

            // Cegah loop bila nextGlobalOffset tidak maju
            if (nextGlobalOffset <= globalOffset)
                nextGlobalOffset = cutOffset;

            globalOffset = nextGlobalOffset;
        }

        return chunks;
    }

    private static int AlignEven(int value)
    {
        // Rounds down to even; a negative odd value rounds toward zero, so -3 becomes -2.
        return value - (value % 2);
    }

    /// <summary>
    /// Reads little-endian signed 16-bit samples and returns RMS normalized to about 0..1, so it
    /// assumes 16-bit PCM whatever BitsPerSample says.
    /// </summary>
    internal static double ComputeRms(byte[] pcm, int offset, int length)
    {
        int sampleCount = length / 2;
        if (sampleCount == 0) return 0.0;

        double sum = 0.0;
        for (int i = 0; i < sampleCount; i++)
        {
            int sampleIdx = offset + i * 2;
            short sample = (short)(pcm[sampleIdx] | (pcm[sampleIdx + 1] << 8));
            double normalized = sample / 32768.0;
            sum += normalized * normalized;
        }

        return Math.Sqrt(sum / sampleCount);
    }
}
