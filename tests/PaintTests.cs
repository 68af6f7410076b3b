using System.Net.Http;
using System.Text;
using CyteVan;
using CyteVan.StandIns;
using Xunit;

namespace CyteVan.Tests;

// PaintCatalogClient reads its download address from the process environment once.
[Collection("Process settings")]
public sealed class PaintTests : IDisposable
{
    static readonly StoreServer Server = new();
    readonly string root = Path.Combine(Path.GetTempPath(), "cytevan-paint-" + Guid.NewGuid().ToString("N"));

    static PaintTests() => Environment.SetEnvironmentVariable("CYTEVAN_PAINT_URL", Server.BaseUrl + "js/colours.js");

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    static async Task Publish(int count, string extra = "")
    {
        var script = new StringBuilder();
        for (int i = count; i > 0; i--)
            script.Append($"sL=[{i}];x.href=\"#popLegado|nome=Cor+{i:D3}&cod={i}&codRcg=F{i % 7}&cor=a{i:D5}\";");
        using var http = new HttpClient();
        (await http.PutAsync(Server.BaseUrl + "js/colours.js", new StringContent(script + extra))).EnsureSuccessStatusCode();
    }

    // Paint catalog: the vendor script is parsed into sorted, unique colours and cached; the cache serves the next load.
    [Fact]
    public async Task PaintCatalog_LoadParsesCachesAndReusesTheCache()
    {
        await Publish(100, "sL=[a];x=\"#popLegado|nome=Cor+001&cod=1&codRcg=F1&cor=a00001\";sL=[b];x=\"#popLegado|nome=Bad&cod=9&codRcg=F&cor=zz\";");
        var client = PaintCatalogClient.CreateDefault();
        var data = await client.LoadAsync(root, false, default);
        Assert.Equal(100, data.Colors.Count);
        Assert.Equal(("Cor 001", "1", "#A00001"), (data.Colors[0].Name, data.Colors[0].Code, data.Colors[0].Hex));
        Assert.True(File.Exists(PaintCatalogClient.CachePath(root)));

        await Publish(99);
        Assert.Equal(100, (await client.LoadAsync(root, false, default)).Colors.Count);
        // A refresh goes to the source, which now holds too few colours.
        await Assert.ThrowsAsync<IOException>(() => client.LoadAsync(root, true, default));
        Assert.Equal(["Cor 012"], PaintCatalogClient.Search(data.Colors, "cor-012").Select(c => c.Name));
    }
}
