/*
 * Keeps, per model, how Google last answered: the status code and whether it counts as healthy
 * (any status below 500 except 429). FetchAsync gathers those answers into a snapshot keyed by the
 * label of the pill each model shows on (Pill), whose groups the window's status pills and banner
 * read: "operational" when every answer in the group
 * was healthy, "unavailable" when one was 429 or 503, "outage" for any other failure, and
 * "unknown" when no model of the group has answered yet.
 */
using System.Collections.Concurrent;

namespace CyteVan;

internal static partial class GoogleStatus
{
    internal static readonly ConcurrentDictionary<string, (bool Healthy, int Status, DateTime Utc)> Last = new();

    internal static void Report(string model, bool healthy, int status) =>
        Last[model] = (healthy, status, DateTime.UtcNow);

    /// <summary>The label of the window's pill that shows the model; a model no pill shows keeps its id.</summary>
    static string Pill(string model) => model switch
    {
        ModelCatalog.Fast => JalneliaAmbienteBrWindow.GoogleNano2,
        ModelCatalog.FastPreview => JalneliaAmbienteBrWindow.GoogleNano21,
        ModelCatalog.Nano => JalneliaAmbienteBrWindow.GoogleNano3,
        ModelCatalog.Pro => JalneliaAmbienteBrWindow.GooglePro,
        GeminiPromptClient.AnalysisModel => JalneliaAmbienteBrWindow.GoogleAnalise,
        _ => model,
    };

    internal sealed record StatusGroup(string status, string Admonition);

    internal sealed record Snapshot(IReadOnlyDictionary<string, (bool Healthy, int Status, DateTime Utc)> Models)
    {
        /// <summary>A service notice; the answers themselves carry none.</summary>
        internal string aviso { get; init; }

        internal StatusGroup Group(Func<string, bool> member)
        {
            var answers = Models.Where(m => member(m.Key)).Select(m => m.Value).ToList();
            if (answers.Count == 0) return new("unknown", "");
            var failed = answers.Where(a => !a.Healthy).Select(a => a.Status).Distinct().ToList();
            var status = failed.Count == 0 ? "operational" : failed.All(s => s is 429 or 503) ? "unavailable" : "outage";
            return new(status, failed.Count == 0 ? "" : " (HTTP " + string.Join(", ", failed) + ")");
        }
    }

    /// <summary>Null until some model has answered.</summary>
    internal static Task<Snapshot> FetchAsync() =>
        Task.FromResult(Last.IsEmpty ? null : new Snapshot(Last.ToDictionary(m => Pill(m.Key), m => m.Value)));

    internal static bool Operational(StatusGroup group) => group.status is "operational" or "unavailable";
    internal static bool Healthy(StatusGroup group) => group.status == "operational";
    internal static bool Alarmed(StatusGroup group) => group.status == "outage";
}
