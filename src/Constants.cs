/*
 * Names shared by the session store and the Gemini clients: the JSON property names of a Gemini
 * reply, the file names inside a session folder, the session id format and the material map's
 * entry kinds and catalogue file.
 */
namespace CyteVan;

internal static class Constants
{
    // Gemini reply properties.
    internal const string Candidates = "candidates";
    internal const string Content = "content";
    internal const string Parts = "parts";
    internal const string Text = "text";
    internal const string Thought = "thought";

    /// <summary>The model that answers the placement suggestion.</summary>
    internal const string onlineEndpoint = GeminiPromptClient.UtilityModel;

    // Session store: the latest pointer, the session folder's files and the id format.
    internal const string Company = "CyteVan";
    internal const string Id = "id";
    internal const string LatestName = "latest.json";
    internal const string SessionName = "session.json";
    internal const string SourceName = "source.png";
    internal const string PromptName = "prompt.txt";
    internal const string ClosedName = "closed";
    internal const string ResultPrefix = "result";
    internal const string PngExtension = ".png";
    internal const string JpegExtension = ".jpeg";
    internal const string DotSeparator = ".";
    internal const string TempSuffix = ".tmp";
    internal const string GuidFormat = "N";
    internal const string SessionIdDateFormat = "yyyyMMddHHmmss";
    internal const string SessionIdSeparator = "-";
    internal const string SessionIdPattern = @"^\d{14}-[0-9a-f]{32}$";

    /// <summary>Kinds of material map entries.</summary>
    internal static class Map
    {
        internal const string Room = "room";
        internal const string Texture = "texture";
        internal const string Plane = "plane";
    }

    /// <summary>The material catalogue file of a project, and the folder it moved into.</summary>
    internal static class Catalog
    {
        internal const string Subfolder = "catalog";
        internal const string File = "materials.json";
    }
}
