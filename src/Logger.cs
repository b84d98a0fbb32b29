/*
 * Appends timestamped lines to a log file under the roaming application data folder. The folder is
 * created on first use and the path is cached afterwards.
 */
using System;
using System.IO;

namespace CreativeTools;

public static class Logger
{
    private static readonly object Lock = new();
    private static string? _logFilePath;

    private static string EnsureLogFile()
    {
        if (_logFilePath is not null)
        {
            return _logFilePath;
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var logDir = Path.Combine(appData, "CreativeSupportTool", "logs");
        Directory.CreateDirectory(logDir);
        _logFilePath = Path.Combine(logDir, "app.log");
        return _logFilePath;
    }

    private static void Write(string level, string message, string? extra = null)
    {
        try
        {
            // Timestamps are UTC in round-trip format, and extra, when given, follows the message
            // after one space.
            var line = $"[{DateTime.UtcNow:O}] [{level}] {message}{(extra is null ? "" : " " + extra)}\n";
            lock (Lock)
            {
                // EnsureLogFile runs inside the lock, so concurrent first writes set the path
                // once. Any failure is swallowed, so logging never throws into callers such as the
                // exception handlers.
                File.AppendAllText(EnsureLogFile(), line);
            }
        }
        catch
        {
        }
    }

    public static void Info(string message, string? extra = null)
    {
        Write("INFO", message, extra);
    }

    public static void Error(string message, string? extra = null)
    {
        Write("ERROR", message, extra);
    }
}
