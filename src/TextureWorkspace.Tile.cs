/*
 * The Tile record's identity and naming: Id, Name, Maker and Brand, and the nine-value constructor
 * that Persist, OpenPaintCatalog and the JSON reader in LoadRecentTiles use.
 */
namespace CyteVan
{
    public partial class TextureWorkspace
    {
        public sealed partial record Tile
        {
            public string Id { get; init; }
            public string Name { get; init; }
            public string Maker { get; init; }
            public string Brand { get; init; }

            public Tile(string id, string name, string maker, string brand, string model,
                double width, double height, int rotation, string paintHex)
            {
                Id = id;
                Name = name;
                Maker = maker;
                Brand = brand;
                Model = model;
                Width = width;
                Height = height;
                Rotation = rotation;
                PaintHex = paintHex;
            }
        }
    }
}
