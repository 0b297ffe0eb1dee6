/*
 * Saves the session history as a TXT or SRT file. Each export builds its content from
 * SessionHistoryService, asks _pickSavePath for a destination, writes the file as UTF-8 and
 * reports through _status. The picker and the status sink can be injected; by default the picker
 * is the WPF SaveFileDialog and status messages are discarded. A cancelled dialog or a failure
 * returns false and does not throw.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SpeechTranslatorHUD.Services;

/// <summary>
/// Exports the current live session history to TXT or SRT files.
/// </summary>
public sealed class SessionExportService
{
    private readonly SessionHistoryService _history;
    /// <summary>
    /// Takes (filter, default file name) and returns the chosen path, or null when the user
    /// cancels.
    /// </summary>
    private readonly Func<string, string, string?> _pickSavePath;
    private readonly Action<string> _status;

    public SessionExportService(
        SessionHistoryService history,
        Func<string, string, string?>? pickSavePath = null,
        Action<string>? status = null)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _pickSavePath = pickSavePath ?? DefaultPickSavePath;
        // With no sink supplied, status messages are dropped.
        _status = status ?? (_ => { });
    }

    public bool ExportText(out string? savedPath)
    {
        // Content is built before the dialog opens, and the default name carries a local timestamp
        // to the minute.
        return Export(
            extension: ".txt",
            filter: "Text Document (*.txt)|*.txt",
            defaultName: $"Transkrip_{DateTime.Now:yyyyMMdd_HHmm}.txt",
            content: _history.ExportText(),
            successPrefix: "💾 Disimpan",
            errorPrefix: "❌ Gagal simpan TXT",
            out savedPath);
    }

    public bool ExportSrt(out string? savedPath)
    {
        return Export(
            extension: ".srt",
            filter: "SubRip Subtitle (*.srt)|*.srt",
            defaultName: $"Subtitles_{DateTime.Now:yyyyMMdd_HHmm}.srt",
            content: _history.ExportSrt(),
            successPrefix: "🎬 Subtitle SRT disimpan",
            errorPrefix: "❌ Gagal simpan SRT",
            out savedPath);
    }

    /// <summary>Writes UTF-8 text to an explicit path (the testable core of export).</summary>
    public static bool WriteAllTextUtf8(string path, string content)
    {
        // Only a blank path is refused here; I/O exceptions go to the caller.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        File.WriteAllText(path, content, Encoding.UTF8);
        return true;
    }

    private bool Export(
        string extension,
        string filter,
        string defaultName,
        string content,
        string successPrefix,
        string errorPrefix,
        out string? savedPath)
    {
        savedPath = null;

        try
        {
            string? path = _pickSavePath(filter, defaultName);
            // Cancelling returns false without any status message.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            WriteAllTextUtf8(path, content);
            savedPath = path;
            _status($"{successPrefix}: {Path.GetFileName(path)}");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the picker or from the write both become a status message.
            _status($"{errorPrefix}: {ex.Message}");
            return false;
        }
    }

    private static string? DefaultPickSavePath(string filter, string defaultName)
    {
        SaveFileDialog dlg = new()
        {
            Filter = filter,
            FileName = defaultName,
        };

        // ShowDialog returns bool?, and only an explicit true counts as confirmed.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
