/*
 * Holds one checked adjustment-chat reply, with Prompt defaulting to an empty string.
 */
using System.Text.Json;
using System.Net.Http;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CyteVan;

internal sealed record ChatReply(string Message, string Adjustment, int[] References, string Prompt = "");
