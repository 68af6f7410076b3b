namespace CyteVan;

/// <summary>
/// Paints a tile on faces the user picks in the model; the task ends with a summary message.
/// </summary>
public interface ITexturePainter
{
    Task<string> Paint(string project, TextureWorkspace.Tile tile, string path, Action onBeginSelection);
}
