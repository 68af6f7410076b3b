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
}
