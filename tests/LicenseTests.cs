using System.Security.Cryptography;
using JalroLia.Core.Licensing;

namespace JalroLia.Core.Tests;

public class LicenseTests
{
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicPem = Signer.ExportSubjectPublicKeyInfoPem();

    private static License Annual(DateTime expires, int years = 1) =>
        new("ann@example.com", LicensePlan.Annual, new DateTime(2026, 1, 5), expires, "ORD-7", years);

    [Fact]
    public void IssuedKeyVerifiesWithItsExpiryAndPlan()
    {
        var key = LicenseKey.Create(Annual(new DateTime(2027, 1, 5)), Signer);

        var (license, error) = LicenseKey.Verify(key, PublicPem);

        Assert.Null(error);
        Assert.Equal(Annual(new DateTime(2027, 1, 5)), license);
        Assert.Equal("Annual", license!.PlanName);
        Assert.False(license.IsExpired(new DateTime(2026, 12, 14)));
        Assert.Equal(22, license.DaysLeft(new DateTime(2026, 12, 14)));
    }
}
