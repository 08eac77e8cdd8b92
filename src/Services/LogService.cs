/*
 * Appends timestamped lines to a per-day log file under the user's application data folder.
 * Messages below MinLevel are dropped and any I/O error is swallowed.
 */
using System;
using System.IO;

namespace PrideVio.Services;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}

public static class LogService
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio", "logs");
    /// <summary>
    /// Recomputed on each write, so lines after local midnight go to the next day's file.
    /// </summary>
    private static string LogFile => Path.Combine(LogDir, $"app-{DateTime.Now:yyyy-MM-dd}.log");

    public static LogLevel MinLevel { get; set; } = LogLevel.Info;

    private static readonly object _lock = new();

    public static void Debug(string msg) => Write(LogLevel.Debug, msg);
    public static void Info(string msg) => Write(LogLevel.Info, msg);
    public static void Warn(string msg) => Write(LogLevel.Warn, msg);
    public static void Error(string msg) => Write(LogLevel.Error, msg);

    private static void Write(LogLevel level, string msg)
    {
        // Levels compare by declaration order, Debug lowest; with the default Info, Debug calls
        // write nothing.
        if (level < MinLevel) return;
        try
        {
            Directory.CreateDirectory(LogDir);
            // {level,-5} left-pads to five characters, so "Info" and "Warn" line up with "Debug"
            // and "Error".
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level,-5}] {msg}";
            lock (_lock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
