/*
 * Joins transcription chunks into one string, dropping words repeated where consecutive chunks
 * overlap. Merge keeps the last four words of the text built so far. RemoveOverlapTail strips the
 * longest run of two or more leading words of the next chunk that equals the end of that tail,
 * compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Sistem Merging Cerdas untuk menggabungkan potongan chunk transkripsi
/// sambil menghapus kata yang terduplikasi di sambungan antar chunk.
/// </summary>
public static class TranscriptMerger
{
    /// <summary>
    /// Menggabungkan daftar potongan teks dengan pendeteksi overlap tail.
    /// </summary>
    public static string Merge(IReadOnlyList<string> parts)
    {
        if (parts == null || parts.Count == 0) return string.Empty;

        var result = new StringBuilder();
        string previousTail = string.Empty;

        foreach (var part in parts)
        {
            // Blank parts are skipped and leave the previous tail unchanged.
            if (string.IsNullOrWhiteSpace(part)) continue;

            string currentChunk = part.Trim();
            
            if (result.Length == 0)
            {
                result.Append(currentChunk);
                previousTail = LastWords(currentChunk, 4);
            }
            else
            {
                string cleanedChunk = RemoveOverlapTail(previousTail, currentChunk);
                if (!string.IsNullOrWhiteSpace(cleanedChunk))
                {
                    result.Append(' ').Append(cleanedChunk);
                }
                // The tail comes from the whole result, not the chunk, so a chunk shorter than
                // four words still leaves a four-word tail.
                previousTail = LastWords(result.ToString(), 4);
            }
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// Memotong kata-kata yang merupakan pengulangan dari akhir kalimat sebelumnya.
    /// </summary>
    private static string RemoveOverlapTail(string previousTail, string current)
    {
        if (string.IsNullOrWhiteSpace(previousTail)) return current;

        var prevWords = previousTail.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var currWords = current.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Tries the longest overlap first. Example: tail "we go to the" and chunk "to the store
        // now" fail at lengths 4 and 3 but match at 2, leaving "store now". A single repeated word
        // is never removed, and since splitting is only on spaces, "the," does not equal "the".
        int maxMatch = Math.Min(prevWords.Length, currWords.Length);
        
        // Cari deretan kata pembukaan kalimat mutakhir yang muncul di ekor kalimat sebelumnya
        for (int len = maxMatch; len >= 2; len--)
        {
            bool match = true;
            for (int i = 0; i < len; i++)
            {
                string p = prevWords[prevWords.Length - len + i];
                string c = currWords[i];
                if (!string.Equals(p, c, StringComparison.OrdinalIgnoreCase))
                {
                    match = false;
                    break;
                }
            }
            
            if (match)
            {
                // If the whole chunk matched, this returns an empty string and Merge appends
                // nothing.
                return string.Join(' ', currWords.Skip(len));
            }
        }

        return current;
    }

    private static string LastWords(string text, int count)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= count) return string.Join(' ', words);
        return string.Join(' ', words.Skip(words.Length - count));
    }
}
