/*
 * Writes info, warn and error messages, tagged by level, to a log file in a logs folder under the
 * session store's default root.
 */
using System.IO;

namespace CyteVan;

internal static partial class Log
{
    private static readonly object Gate = new();
    private const long MaxBytes = 512 * 1024;

    internal static string FilePath => Path.Combine(GeminiSessionStore.DefaultRoot, "logs", "food-studio.log");

    internal static void Info(string message) => Write("info", message);

    internal static void Warn(string message) => Write("warn", message);

    /// <summary>
    /// Adds only exception type and message, e.g. "Save failed: IOException: disk full".
    /// </summary>
    internal static void Error(string message, Exception? ex = null) =>
        Write("error", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    internal const string Edit = "edit";
    internal const string Rule = "rule";
    internal const string RevitWarning = "revit warning: ";

    /// <summary>
    /// Appends one timestamped line; a file past MaxBytes is moved to a ".1" file first. Logging
    /// never throws to its caller.
    /// </summary>
    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length > MaxBytes) File.Move(FilePath, FilePath + ".1", true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
