namespace CyteVan;

/// <summary>
/// A view bridge that can read, from the host model itself, the finishes applied to a project's
/// surfaces, as the text the texture workspace keeps in step with. The window falls back to no
/// text for a bridge without it.
/// </summary>
public interface ITextureInspector
{
    Task<string> InspectAppliedFinishesAsync(string key);
}
