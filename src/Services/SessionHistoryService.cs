/*
 * Keeps an ordered, in-memory list of transcript items and renders it as plain text or as SRT
 * subtitles. The subtitle timings are estimated, not measured: each Add works out a speaking
 * length from the original text and places items end to end from zero with 200 ms gaps. _lock
 * guards every read and write of _items and _currentOffset. Items returns a snapshot array, so
 * callers can iterate while other threads keep adding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SpeechTranslatorHUD.Services;

public class TranscriptItem
{
    public int Index { get; set; }
    public TimeSpan StartOffset { get; set; }
    public TimeSpan EndOffset { get; set; }
    public string OriginalText { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public TimeSpan Latency { get; set; } = TimeSpan.Zero;
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

public class SessionHistoryService
{
    private readonly List<TranscriptItem> _items = [];
    private readonly object _lock = new();
    private readonly DateTime _sessionStartTime = DateTime.UtcNow;
    /// <summary>
    /// Start offset for the next item; it only grows until Clear resets it.
    /// </summary>
    private TimeSpan _currentOffset = TimeSpan.Zero;

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _items.Count;
            }
        }
    }

    public IReadOnlyList<TranscriptItem> Items
    {
        get
        {
            lock (_lock)
            {
                // ToArray gives each caller its own copy, so later Adds do not change a list a
                // caller already holds.
                return _items.ToArray();
            }
        }
    }

    public void Add(string original, string translated, TimeSpan? latencyOrDuration = null)
    {
        // An item is skipped only when both texts are blank; an item with one blank side is still
        // stored.
        if (string.IsNullOrWhiteSpace(original) && string.IsNullOrWhiteSpace(translated))
        {
            return;
        }

        lock (_lock)
        {
            // Index is 1-based, taken from the list size at insertion, and starts again at 1 after
            // Clear.
            int index = _items.Count + 1;
            // The duration is 65 ms per character with a 1.5 s floor, measured on the untrimmed
            // text. For example, 40 characters give 2.6 s and 10 characters give 1.5 s.
            double estimatedSpeechSeconds = Math.Max(1.5, original.Length * 0.065);
            TimeSpan start = _currentOffset;
            TimeSpan end = start + TimeSpan.FromSeconds(estimatedSpeechSeconds);
            // The next item starts 200 ms after this one ends: a first item of 0 to 2.6 s puts the
            // second at 2.8 s.
            _currentOffset = end + TimeSpan.FromMilliseconds(200);

            _items.Add(new TranscriptItem
            {
                Index = index,
                StartOffset = start,
                EndOffset = end,
                OriginalText = original.Trim(),
                TranslatedText = translated.Trim(),
                Latency = latencyOrDuration ?? TimeSpan.Zero,
                Timestamp = DateTime.Now,
            });
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _items.Clear();
            // Offsets start again from zero, but _sessionStartTime keeps its construction-time
            // value.
            _currentOffset = TimeSpan.Zero;
        }
    }

    public string ExportText(string? sessionTitle = null)
    {
        lock (_lock)
        {
            if (_items.Count == 0)
            {
                // An empty history returns a placeholder message rather than an empty string, so a
                // TXT export writes that message.
                return "Belum ada rekaman transkrip pada sesi ini.";
            }

            StringBuilder sb = new();
            string title = sessionTitle ?? "SPEECH TRANSLATOR ENTERPRISE - SESSION TRANSCRIPT";
            sb.AppendLine("================================================================================");
            sb.AppendLine($"  {title.ToUpperInvariant()}");
            sb.AppendLine($"  Waktu Mulai: {_sessionStartTime.ToLocalTime():yyyy-MM-dd HH:mm:ss} WIB");
            sb.AppendLine($"  Total Kalimat : {_items.Count}");
            sb.AppendLine("================================================================================\n");

            foreach (TranscriptItem item in _items)
            {
                string offsetText = FormatOffsetForText(item.StartOffset);
                sb.AppendLine($"[{offsetText}]");
                sb.AppendLine($"  Teks Asli  : {item.OriginalText}");
                sb.AppendLine($"  Terjemahan : {item.TranslatedText}");
                // The latency line is omitted when no positive latency was recorded.
                if (item.Latency > TimeSpan.Zero)
                {
                    sb.AppendLine($"  Latensi    : {(int)item.Latency.TotalMilliseconds}ms");
                }

                sb.AppendLine();
            }

            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("  Dihasilkan secara otomatis oleh Speech Translator Enterprise HUD");
            sb.AppendLine("--------------------------------------------------------------------------------");
            return sb.ToString();
        }
    }

    public string ExportSrt(bool translatedOnly = false)
    {
        StringBuilder sb = new();
        // Works on a snapshot from Items so the lock is not held while the text is built. Cues are
        // numbered by their position in the list.
        IReadOnlyList<TranscriptItem> itemsCopy = Items;

        for (int i = 0; i < itemsCopy.Count; i++)
        {
            TranscriptItem item = itemsCopy[i];
            sb.AppendLine((i + 1).ToString());
            sb.AppendLine($"{FormatSrtTime(item.StartOffset)} --> {FormatSrtTime(item.EndOffset)}");
            // A blank line would end the cue early, so a blank translation is not written as one:
            // the translated-only cue shows the original text instead.
            if (translatedOnly)
            {
                sb.AppendLine(item.TranslatedText.Length > 0 ? item.TranslatedText : item.OriginalText);
            }
            else
            {
                if (item.TranslatedText.Length > 0)
                {
                    sb.AppendLine(item.TranslatedText);
                }

                // In bilingual mode the original text is always written in parentheses under the
                // translation.
                sb.AppendLine($"({item.OriginalText})");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    public static string FormatSrtTime(TimeSpan ts)
    {
        // TotalHours is used so hours past 23 are not wrapped: 25h 2m 3.045s formats as
        // "25:02:03,045".
        int hours = (int)ts.TotalHours;
        int minutes = ts.Minutes;
        int seconds = ts.Seconds;
        int millis = ts.Milliseconds;
        return $"{hours:D2}:{minutes:D2}:{seconds:D2},{millis:D3}";
    }

    private static string FormatOffsetForText(TimeSpan ts)
    {
        // Offsets under an hour print as mm:ss, so 75 s gives "01:15".
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        return $"{ts.Minutes:D2}:{ts.Seconds:D2}";
    }
}
