using AudioNote.Properties;
using Xunit;

public class LicenseManagerTests
{
    [Fact]
    public void AKeyTheServerDoesNotConfirmLeavesTheDemo()
    {
        Assert.False(LicenseManager.IsLicensed());
        Assert.Equal("Unlicensed", LicenseManager.GetEditionText());

        Settings.Default.ProductKey = "AAAA-BBBB-CCCC";
        // The license host is unreachable here; under Mono the machine id is not even read, as
        // its WMI classes are not implemented.
        System.Exception failure = Record.Exception(() => LicenseManager.RefreshLicense());
        Assert.True(failure == null || failure is System.NotImplementedException);

        Assert.False(LicenseManager.IsLicensed());
        Assert.Equal(-1, LicenseManager.GetLicenseAgeDays());
    }
}
