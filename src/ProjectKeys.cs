namespace CyteVan;

/// <summary>Fixed names the add-in uses for its folders and languages.</summary>
internal static class ProjectKeys
{
    /// <summary>Folder name under the user's local application data.</summary>
    internal const string ProductName = "CyteVan";

    /// <summary>Language tag for Brazilian Portuguese.</summary>
    internal const string PtBr = "pt-BR";
}
