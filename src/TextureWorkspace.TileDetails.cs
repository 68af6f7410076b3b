/*
 * Extends the Tile record with the piece's model, width and height, rotation and paint colour, and
 * adds a nine-value Deconstruct that also unpacks Id, Name, Maker and Brand.
 */
namespace CyteVan
{
    public partial class TextureWorkspace
    {
        public sealed partial record Tile
        {
            public string Model { get; init; }
            public double Width { get; init; }
            public double Height { get; init; }
            public int Rotation { get; init; }
            public string PaintHex { get; init; }

            /// <summary>
            /// Any positional deconstruction of a Tile depends on this parameter order, so
            /// reordering or inserting parameters breaks callers.
            /// </summary>
            public void Deconstruct(out string Id, out string Name, out string Maker, out string Brand,
                out string Model, out double Width, out double Height, out int Rotation, out string PaintHex)
            {
                Id = this.Id;
                Name = this.Name;
                Maker = this.Maker;
                Brand = this.Brand;
                Model = this.Model;
                Width = this.Width;
                Height = this.Height;
                Rotation = this.Rotation;
                PaintHex = this.PaintHex;
            }
        }
    }
}
