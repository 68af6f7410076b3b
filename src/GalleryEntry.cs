/*
 * One thumbnail of the texture workspace's personal gallery: a tile saved in the project folder
 * (ProjectId set, Library null) or a texture of the personal library (ProjectId null).
 */
namespace CyteVan
{
    internal sealed record GalleryEntry(LocalTexture Texture, string? ProjectId, LibraryTexture? Library)
    {
        public string Name => Texture.Name;
        public string Details => Texture.Details;
    }
}
