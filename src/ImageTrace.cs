/*
 * Embeds an ASCII trace, prefixed by Marker, in a JPEG or PNG without touching the pixel data.
 * Mark checks its input, skips images that already carry the prefix, and picks Jpeg or Png by
 * signature. Each of those builds a new array with one segment or chunk inserted near the start.
 * Any other input, or a read error, returns the original array.
 */
using System.Text;

namespace CyteVan;

/// <summary>
/// Marks an image we produced with a trace written into the file's own metadata: a COM
/// segment in a JPEG, a tEXt chunk in a PNG.  Other formats, and structures that cannot be
/// read, are returned unchanged.
/// </summary>
internal static class ImageTrace
{
    /// <summary>Prefix written in front of the trace; also how an already marked image is recognised.</summary>
    private const string Marker = "RRIA1:";

    internal static byte[] Mark(byte[] image, string trace)
    {
        if (string.IsNullOrEmpty(trace) || image.Length < 16) return image;
        byte[] text = Encoding.ASCII.GetBytes(Marker + trace);
        // Never stack marks: a resend carries the same trace and must not grow the file.
        if (AlreadyMarked(image)) return image;
        try
        {
            if (image[0] == 0xFF && image[1] == 0xD8) return Jpeg(image, text);
            if (image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47) return Png(image, text);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException)
        {
            // A structure we could not read is left alone rather than being written wrong.
        }
        return image;
    }

    private static bool AlreadyMarked(byte[] image) =>
        Encoding.ASCII.GetString(image, 0, Math.Min(image.Length, 160)).Contains(Marker);

    /// <summary>COM comment (0xFFFE): right after SOI, ignored by decoders on the reading side.</summary>
    private static byte[] Jpeg(byte[] image, byte[] text)
    {
        // The JPEG segment length counts its own two length bytes, so a 30-byte text gives 32
        // (0x00, 0x20). The file grows by 34 bytes: 32 plus the FF FE marker.
        int len = text.Length + 2;
        var outBytes = new byte[image.Length + 2 + len];
        outBytes[0] = 0xFF; outBytes[1] = 0xD8; outBytes[2] = 0xFF; outBytes[3] = 0xFE;
        outBytes[4] = (byte)(len >> 8); outBytes[5] = (byte)len;
        Buffer.BlockCopy(text, 0, outBytes, 6, text.Length);
        Buffer.BlockCopy(image, 2, outBytes, 6 + text.Length, image.Length - 2);
        return outBytes;
    }

    /// <summary>tEXt chunk right after IHDR, a standard PNG metadata chunk, correctly
    /// CRC'd so no strict reader rejects the picture over our tag.</summary>
    private static byte[] Png(byte[] image, byte[] text)
    {
        // In a PNG, the 8-byte signature, IHDR's 4-byte length, its 4-byte type, 13 data bytes and
        // a 4-byte CRC end at offset 33, which is where the chunk is inserted.
        if (image.Length < 33 || Encoding.ASCII.GetString(image, 12, 4) != "IHDR") return image;
        int ihdrEnd = 33;
        byte[] keyword = Encoding.ASCII.GetBytes("Comment");
        // The data is "Comment", then a zero separator at index 7 (the array starts zeroed), then
        // the text.
        var data = new byte[8 + text.Length];
        keyword.CopyTo(data, 0);
        Buffer.BlockCopy(text, 0, data, 8, text.Length);
        byte[] type = Encoding.ASCII.GetBytes("tEXt");
        var chunk = new byte[12 + data.Length];
        chunk[0] = (byte)(data.Length >> 24); chunk[1] = (byte)(data.Length >> 16);
        chunk[2] = (byte)(data.Length >> 8); chunk[3] = (byte)data.Length;
        type.CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        // The CRC covers the type and data but not the length field, as PNG requires.
        uint crc = Crc32(chunk, 4, 4 + data.Length);
        chunk[8 + data.Length] = (byte)(crc >> 24); chunk[9 + data.Length] = (byte)(crc >> 16);
        chunk[10 + data.Length] = (byte)(crc >> 8); chunk[11 + data.Length] = (byte)crc;
        var outBytes = new byte[image.Length + chunk.Length];
        Buffer.BlockCopy(image, 0, outBytes, 0, ihdrEnd);
        Buffer.BlockCopy(chunk, 0, outBytes, ihdrEnd, chunk.Length);
        Buffer.BlockCopy(image, ihdrEnd, outBytes, ihdrEnd + chunk.Length, image.Length - ihdrEnd);
        return outBytes;
    }

    private static uint Crc32(byte[] bytes, int offset, int count)
    {
        // This is the reflected CRC-32 used by PNG: it starts at all ones, uses polynomial
        // 0xEDB88320 and complements the final value.
        uint c = 0xFFFFFFFF;
        for (int i = offset; i < offset + count; i++)
        {
            c ^= bytes[i];
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
