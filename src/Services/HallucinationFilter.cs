namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Mengenali teks "halusinasi" Whisper: kalimat pengisi yang muncul dari hening atau derau
/// (mis. "terima kasih", "thanks for watching", kredit subtitle) dan teks tanpa huruf/angka.
/// </summary>
public static class HallucinationFilter
{
    private static readonly HashSet<string> KnownPhrases = new(StringComparer.Ordinal)
    {
        "terima kasih",
        "terima kasih telah menonton",
        "terima kasih sudah menonton",
        "jangan lupa subscribe",
        "thank you",
        "thank you for watching",
        "thanks for watching",
        "please subscribe",
        "subtitles by the amara org community",
        "amara org",
    };

    /// <summary>
    /// Benar bila teks (setelah trim, huruf kecil, tanda baca dibuang) cocok utuh dengan frasa
    /// pengisi, atau tidak berisi satu pun huruf/angka. Teks kosong bukan halusinasi.
    /// </summary>
    public static bool IsHallucination(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (!text.Any(char.IsLetterOrDigit))
        {
            return true;
        }

        var words = new string(text.Trim().ToLowerInvariant().Select(c => char.IsPunctuation(c) ? ' ' : c).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return KnownPhrases.Contains(string.Join(' ', words));
    }
}
