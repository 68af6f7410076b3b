/*
 * Pairs a video's raw bytes with an interaction identifier in an immutable record.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteVan;

internal sealed record VideoResult(byte[] Video, string InteractionId);
