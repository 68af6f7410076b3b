/*
 * One photo the user attaches to an adjustment-chat turn, a close-up or a sketch edit. Number is
 * the 1-based id the model's reply names in its references; Jpeg holds the photo's bytes. Append
 * places each photo after the images already in a request, as a numbered label followed by the
 * inline image, and refuses a set that would push the request past the inline-byte ceiling.
 */
namespace CyteVan;

public sealed record ChatPhoto(int Number, byte[] Jpeg)
{
    /// <summary>Same ceiling as the image client's MaxInlineBytes (70 MB).</summary>
    internal const long MaxInlineBytes = 73400320;

    /// <summary>
    /// Adds a "Photo #n" label and the photo's inline data for each photo, in the given order.
    /// usedBytes is what the request already carries inline; the photos are added on top of it.
    /// </summary>
    internal static void Append(List<object> parts, IReadOnlyList<ChatPhoto> photos, int usedBytes)
    {
        long total = usedBytes + photos.Sum(photo => (long)photo.Jpeg.Length);
        if (total > MaxInlineBytes)
        {
            throw new ArgumentException($"Fotos demais para um pedido (limite ≈{MaxInlineBytes / 1048576} MB).");
        }
        foreach (var photo in photos)
        {
            parts.Add(new { text = $"Photo #{photo.Number}:" });
            parts.Add(new { inline_data = new { mime_type = MimeOf(photo.Jpeg), data = Convert.ToBase64String(photo.Jpeg) } });
        }
    }

    /// <summary>PNG bytes keep their own type; anything else is sent as JPEG.</summary>
    static string MimeOf(byte[] image)
        => image.Length >= 8 && image[0] == 0x89 && image[1] == (byte)'P' && image[2] == (byte)'N' && image[3] == (byte)'G'
            ? "image/png"
            : "image/jpeg";
}
