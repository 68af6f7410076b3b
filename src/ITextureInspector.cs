namespace CyteVan;

/// <summary>
/// A bridge that reads back, from the model itself, the finishes painted in the view it is bound to.
/// </summary>
internal interface ITextureInspector
{
    Task<string> InspectAppliedFinishesAsync(string key);
}
