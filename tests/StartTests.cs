using CyteVan;
using CyteVan.StandIns;
using Xunit;

namespace CyteVan.Tests;

// MachineLicense reads its server address from the process environment once, so these share one setting.
[Collection("Process settings")]
public class StartTests
{
    [Fact]
    public void MachineLicense_RefusedByTheServer_GrantsNothing()
    {
        using (var server = new LicenseServer())
        {
            Environment.SetEnvironmentVariable("CYTEVAN_LICENSE_URL", server.BaseUrl);
            Assert.False(Authorize());
            Assert.Null(MachineLicense.Active);
            Assert.Equal(MachineLicense.TraceId, Assert.Single(server.Refused));
        }
        // With the server gone the answer is still a refusal.
        Assert.False(Authorize());
    }

    // The server address is read when the class is first used, after the setting above.
    static bool Authorize() => MachineLicense.Authorize(IntPtr.Zero);
}
