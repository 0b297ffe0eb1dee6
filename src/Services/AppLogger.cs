/*
 * Appends timestamped lines to one log file per local date under a configurable directory. All
 * writes go through a single lock, and the day's file is moved aside once it grows past a size
 * limit. The level helpers all route into Write, and any failure, including one during rotation,
 * is swallowed rather than thrown to callers.
 */
using System;
using System.IO;

namespace SpeechTranslatorHUD.Services;

public static class AppLogger
{
    private static readonly object _lock = new();

    // Overridable for tests; production points at AppDomain.CurrentDomain.BaseDirectory/logs.
    private static string _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
    /// <summary>
    /// Size is checked before each append, so a file can grow past the limit by one message before
    /// it is rotated.
    /// </summary>
    private static long _maxFileBytes = 5 * 1024 * 1024;

    public static string LogDirectory { get { return _logDirectory; } set { _logDirectory = value; } }
    public static long MaxFileBytes { get { return _maxFileBytes; } set { _maxFileBytes = value; } }

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message, Exception? ex = null) => Write(LogLevel.Warn, message, ex);
    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    public static void Write(LogLevel level, string message, Exception? ex = null)
    {
        try
        {
            // Exceptions add only their type name and message, not a stack trace or inner
            // exceptions.
            var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level.ToString().ToUpperInvariant()}] {message}";
            if (ex is not null) text += $" | {ex.GetType().Name}: {ex.Message}";

            lock (_lock)
            {
                Directory.CreateDirectory(_logDirectory);
                // The file name uses the local date, so the first write after midnight starts a
                // new file.
                var file = Path.Combine(_logDirectory, $"app-{DateTime.Now:yyyyMMdd}.log");
                RotateIfNeeded(file);
                File.AppendAllText(file, text + Environment.NewLine);
            }
        }
        catch
        {
            // Never let logging crash the app.
        }
    }

    private static void RotateIfNeeded(string file)
    {
        try
        {
            var fi = new FileInfo(file);
            if (fi.Exists && fi.Length > _maxFileBytes)
            {
                // The suffix has one-second resolution, so two rotations in the same second
                // overwrite the earlier backup. The append that follows recreates the day's file.
                var rotated = $"{file}.{DateTime.Now:HHmmss}.bak";
                File.Move(file, rotated, overwrite: true);
            }
        }
        catch
        {
            // Ignore rotation failures.
        }
    }
}
