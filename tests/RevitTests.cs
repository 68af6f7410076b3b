using Autodesk.Revit.DB;
using Xunit;

namespace CyteVan.Tests;

public class RevitTests
{
    // Finishes in the prompt: the painted materials of the view are read most used first (the bridge does this on Revit's API call, whose Execute needs WPF), and the prompt carries them as one replaceable block.
    [Fact]
    public void Finishes_ReadFromTheModelIntoThePrompt()
    {
        var doc = new Document { Title = "Casa", PathName = "casa.rvt" };
        var view = doc.Add(new View3D { Name = "3D Sala" });
        var brick = Material.Create(doc, "Brick red - mrv3-a7-60-30.5-0");
        var oak = Material.Create(doc, "Oak");
        var face = new Face();
        foreach (var (element, material) in new[] { (new Element(), brick), (new Element(), brick), (new Element(), oak) })
            doc.Paint(doc.Add(element).Id, face, material);
        string finishes = AppliedFinishes.Read(doc, view, "", "", CancellationToken.None);
        Assert.Equal("- Brick red (60 × 30.5 cm): 2 elementos\n- Oak: 1 elemento", finishes);

        string prompt = AppliedFinishes.WithCurrent("Warm light", finishes);
        Assert.Equal(finishes, AppliedFinishes.FromSavedPrompt(prompt));
        Assert.Equal("Warm light", AppliedFinishes.WithCurrent(prompt, " "));
    }
}
