/*
 * Keeps, per model, how Google last answered: the status code and whether it counts as healthy
 * (any status below 500 except 429).
 */
using System.Collections.Concurrent;

namespace CyteVan;

internal static partial class GoogleStatus
{
    internal static readonly ConcurrentDictionary<string, (bool Healthy, int Status, DateTime Utc)> Last = new();

    internal static void Report(string model, bool healthy, int status) =>
        Last[model] = (healthy, status, DateTime.UtcNow);
}
