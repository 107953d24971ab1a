/*
 * Appends timestamped lines to a daily log file under the app storage folder and swallows every
 * failure, so a logging call never throws into its caller.
 */
using System;
using System.IO;
using WiFiStudio.Wlan;

namespace WiFiStudio.App;

internal static class AppLog
{
    public static string Folder => Path.Combine(AppStorage.DirectoryPath, "logs");
    public static string CurrentFile => Path.Combine(Folder, $"app-{DateTime.Now:yyyyMMdd}.log");

    private static readonly object Gate = new();
    private static readonly long Started = Environment.TickCount64;

    public static void Write(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Milliseconds since this class was first initialised, written as a suffix such as
            // +1500ms.
            var at = Environment.TickCount64 - Started;
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} +{at}ms {message}";
            if (error != null) line += Environment.NewLine + error.ToString();
            // The file name is computed on each write, so lines written after midnight go to the
            // next day's file. The lock serialises appends within this process.
            lock (Gate) File.AppendAllText(CurrentFile, line + Environment.NewLine);
        }
        catch
        {
            // The log must never break the application.
        }
    }
}
