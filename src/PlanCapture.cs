/*
 * Carries one captured plan: required image bytes, project key and view name, plus optional masks
 * and text.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteVan;

public sealed record PlanCapture(byte[] Image, string ProjectKey, string ViewName)
{
    /// <summary>
    /// Each mask stays null unless an initializer sets it.
    /// </summary>
    public byte[]? WallMask { get; init; }
    public byte[]? OpeningMask { get; init; }
    public byte[]? MaterialMap { get; init; }
    public string MapLegend { get; init; } = "";
    public string ModelFacts { get; init; } = "";
}
