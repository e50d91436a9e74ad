using System.IO;
using System.Text;

namespace DXRenderer;

/// <summary>
/// The program's log: every line goes to rendering.log in LogDirectory, with its time and level.
/// </summary>
public static class DebugLogger
{
    private static readonly object Sync = new object();

    /// <summary>The logs folder beside the custom-modes folder; Startup creates it once.</summary>
    public static string LogDirectory => Path.Combine(Path.GetDirectoryName(ModeBuilder.CustomDir), "logs");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    /// <summary>Logs an exception that ended what the program was doing, with its stack.</summary>
    public static void WriteCrash(Exception ex, string context) => Write("CRASH", context + " " + ex);

    private static void Write(string level, string message)
    {
        // Messages may hold line breaks; each line of the log still starts with time and level.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " +
                      (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        lock (Sync)
        {
            try
            {
                File.AppendAllText(Path.Combine(LogDirectory, "rendering.log"), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
                // A log that can't be written must not stop the frame that logs.
            }
        }
    }
}
