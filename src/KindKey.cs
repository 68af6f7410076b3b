namespace CyteVan;

/// <summary>
/// Texts of the texture painter: the step names its errors start with, the face counts of its
/// summary, the name Revit shows for its external event, and the name of the one realistic display
/// style the DisplayStyle values don't list.
/// </summary>
internal static class KindKey
{
    public const string Seleção = "selecionar as faces";
    public const string RealisticWithToneMapping = "RealisticWithToneMapping";
    public const string Face = "face";
    public const string Faces = "faces";
    public const string Texture = "Aplicar textura nas faces";
}
