/*
 * Checks output file naming and the trace marker that ImageTrace.Mark writes into PNG bytes.
 */
using CyteVan;
using Xunit;

namespace CyteVan.Tests;

public class OutputTests
{
    [Fact]
    public void OutputName_JoinsPartsSkipsBlanksAndCleansInvalidCharacters()
    {
        // The slash becomes a space, the blank middle part is skipped, the trailing dot is
        // dropped, and the parts join with " - ".
        string name = OutputNames.For("Casa/Nova", "  ", "detalhe.");
        Assert.StartsWith("Casa Nova - ", name);
        Assert.EndsWith(" - detalhe", name);
        Assert.DoesNotContain("/", name);
        Assert.Equal(150, OutputNames.For(new string('a', 200), "v").Length);
    }

    [Fact]
    public void ImageTrace_MarksPngOnceAndLeavesOtherFormats()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
            0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0, 0, 0, 0, 0];
        byte[] marked = ImageTrace.Mark(png, "abc");
        Assert.True(marked.Length > png.Length);
        Assert.Contains("RRIA1:abc", System.Text.Encoding.ASCII.GetString(marked));
        // Marking an already marked image returns the same array instance, so the marker is added
        // only once.
        Assert.Same(marked, ImageTrace.Mark(marked, "abc"));
        byte[] other = new byte[20];
        Assert.Same(other, ImageTrace.Mark(other, "abc"));
    }
}
