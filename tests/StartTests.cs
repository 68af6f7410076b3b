using CyteVan;
using CyteVan.StandIns;
using Xunit;

namespace CyteVan.Tests;

// MachineLicense reads its server address once, on its first use by any test, so the setting is made when the tests load.
static class LicenseSetting
{
    internal static readonly LicenseServer Server = new();

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Point() => Environment.SetEnvironmentVariable("CYTEVAN_LICENSE_URL", Server.BaseUrl);
}

[Collection("Process settings")]
public class StartTests
{
    [Fact]
    public void MachineLicense_RefusedByTheServer_GrantsNothing()
    {
        Assert.False(Authorize());
        Assert.Null(MachineLicense.Active);
        Assert.Contains(MachineLicense.TraceId, LicenseSetting.Server.Refused);
        // With the server gone the answer is still a refusal.
        LicenseSetting.Server.Dispose();
        Assert.False(Authorize());
    }

    static bool Authorize() => MachineLicense.Authorize(IntPtr.Zero);
}
