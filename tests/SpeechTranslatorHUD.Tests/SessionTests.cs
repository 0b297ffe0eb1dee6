/*
 * Tests exporting session history as text and SRT through an injected file picker and status
 * callback, including a cancelled picker.
 */
using SpeechTranslatorHUD.Services;

namespace SpeechTranslatorHUD.Tests;

public class SessionTests
{
    [Fact]
    public void Export_writes_txt_and_srt_through_the_picker_and_a_cancelled_picker_writes_nothing()
    {
        var history = new SessionHistoryService();
        // The first entry has a 120 ms latency; the second has none.
        history.Add("hello", "halo", TimeSpan.FromMilliseconds(120));
        history.Add("good morning", "selamat pagi");
        string? path = null;
        var statuses = new List<string>();
        // The picker returns a temporary path for the suggested name; each status message is
        // recorded.
        var export = new SessionExportService(history, (_, name) => path = Path.Combine(Path.GetTempPath(), name), statuses.Add);

        Assert.True(export.ExportText(out string? txtPath));
        string txt = File.ReadAllText(txtPath!);
        Assert.Contains("Teks Asli  : hello\n  Terjemahan : halo\n  Latensi    : 120ms", txt.Replace("\r", ""));
        Assert.Contains("Total Kalimat : 2", txt);

        Assert.True(export.ExportSrt(out string? srtPath));
        // Each subtitle lasts 1.5 s and the next starts 0.2 s later, so the second spans 1.7 s to
        // 3.2 s.
        Assert.StartsWith("1\n00:00:00,000 --> 00:00:01,500\nhalo\n(hello)\n\n2\n00:00:01,700 --> 00:00:03,200\n", File.ReadAllText(srtPath!).Replace("\r", ""));
        Assert.Equal(2, statuses.Count);
        File.Delete(txtPath!);
        File.Delete(srtPath!);

        // A picker returning null makes export return false with a null path and no new status.
        var cancelled = new SessionExportService(history, (_, _) => null, statuses.Add);
        Assert.False(cancelled.ExportSrt(out string? none));
        Assert.Null(none);
        Assert.Equal(2, statuses.Count);
    }
}
