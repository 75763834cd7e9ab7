/*
 * The launcher's log file. Updater calls Write from its worker threads, so writes are serialized.
 */
using System.IO;

namespace Evtarel.Launcher;

internal static class Log
{
    /// <summary>The folder OPEN LOGS opens.</summary>
    public static readonly string DirPath = Path.Combine(Settings.Dir, "logs");

    private static readonly object Gate = new();

    public static void Write(string line)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(DirPath);
                File.AppendAllText(Path.Combine(DirPath, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            // A log that cannot be written never stops an update.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
