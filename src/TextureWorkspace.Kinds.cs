/*
 * The material kinds of the picker (key, title, catalogue category or null for paints, accent
 * colour and icon parts: path data with a flag telling an outline from a filled shape) and the
 * grout colours of the joint chips.
 */
using System.Windows.Media;

namespace CyteVan
{
    public partial class TextureWorkspace
    {
        internal sealed record MaterialKind(string Id, string Label, string? Category, Color Accent, (string Data, bool Outline)[] Icon);

        internal sealed record GroutColor(string Name, Color Color);
    }
}
