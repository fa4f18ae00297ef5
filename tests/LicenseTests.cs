/*
 * Checks that license keys signed with a P-256 ECDSA key verify back into the same license and
 * tolerate whitespace. They also check that each kind of refusal gives its own message and that a
 * key expires only after its whole expiry day. As the tests slice them, keys are Prefix, then a
 * base64url payload, a dot, and a base64url signature.
 */
using System.Security.Cryptography;
using System.Text;
using JalroLia.Core.Licensing;

namespace JalroLia.Core.Tests;

public class LicenseTests
{
    /// <summary>
    /// A fresh key pair is made for each test run, so keys signed here verify only against this
    /// PublicPem.
    /// </summary>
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
        // Twenty-two whole days lie between the check day and the expiry day, and DaysLeft gives
        // exactly that.
        Assert.Equal(22, license.DaysLeft(new DateTime(2026, 12, 14)));
    }

    [Fact]
    public void AKeyWrappedAcrossLinesStillVerifies()
    {
        var key = LicenseKey.Create(Annual(new DateTime(2027, 1, 5)), Signer);

        // Leading spaces, CRLF, LF, a tab and a trailing newline are spread through the key, and
        // verification must ignore them all.
        var (license, _) = LicenseKey.Verify("  " + key[..20] + "\r\n" + key[20..40] + "\n\t" + key[40..] + "\n", PublicPem);

        Assert.NotNull(license);
    }

    [Fact]
    public void RefusedKeysSayWhy()
    {
        var key = LicenseKey.Create(Annual(new DateTime(2027, 1, 5)), Signer);
        var payload = key[LicenseKey.Prefix.Length..key.IndexOf('.')];
        // Swapping the first payload character between e and f alters the signed bytes but keeps
        // the prefix and signature, so only the signature check can reject it.
        var tampered = LicenseKey.Prefix + (payload[0] == 'e' ? 'f' : 'e') + key[(LicenseKey.Prefix.Length + 1)..];

        // PS2- replaces the four-character prefix, and dropping the dot and signature gives the
        // incomplete message.
        Assert.Equal("That doesn't look like a JalroLia license key. Keys start with PS1-.",
            LicenseKey.Verify("PS2-" + key[4..], PublicPem).Error);
        Assert.Equal("This license key is incomplete. Copy the whole key from your email.",
            LicenseKey.Verify(LicenseKey.Prefix + payload, PublicPem).Error);
        Assert.Equal("This license key isn't valid. Check that you copied it exactly, or contact support.",
            LicenseKey.Verify(tampered, PublicPem).Error);
    }

    [Fact]
    public void AKeyLastsThroughItsExpiryDay()
    {
        var license = Annual(new DateTime(2027, 1, 5));

        // A key expires at the end of its expiry day, not its start: late that day it is still
        // valid, and from the next midnight it is not.
        Assert.False(license.IsExpired(new DateTime(2027, 1, 5, 23, 59, 0)));
        Assert.True(license.IsExpired(new DateTime(2027, 1, 6)));
        // One hour before the expiry day still counts as 1 day left, and a time past expiry gives
        // 0 rather than a negative count.
        Assert.Equal(1, license.DaysLeft(new DateTime(2027, 1, 4, 23, 0, 0)));
        Assert.Equal(0, license.DaysLeft(new DateTime(2027, 1, 8)));
    }

    [Fact]
    public void PlanNamesComeFromTheSignedKey()
    {
        string Verified(string json)
        {
            var payload = Encoding.UTF8.GetBytes(json);
            // Verified signs arbitrary JSON the same way a key is signed, with a DER signature and
            // unpadded base64url, so payloads Create would never write can be tested.
            var signature = Signer.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return LicenseKey.Verify(LicenseKey.Prefix + B64Url(payload) + "." + B64Url(signature), PublicPem).License!.PlanName;
        }
        string Issued(LicensePlan plan, int years) => LicenseKey.Verify(LicenseKey.Create(
            new License("a@example.com", plan, new DateTime(2026, 1, 1), new DateTime(2027, 1, 1), "O", years), Signer),
            PublicPem).License!.PlanName;

        Assert.Equal("Annual", Issued(LicensePlan.Annual, 1));
        // An annual plan covering 3 years is named 3-year rather than Annual.
        Assert.Equal("3-year", Issued(LicensePlan.Annual, 3));
        Assert.Equal("Free trial", Issued(LicensePlan.Trial, 1));
        Assert.Equal("Monthly", Issued(LicensePlan.Monthly, 1));
        // An unknown plan value in a signed payload is named Monthly.
        Assert.Equal("Monthly", Verified("{\"p\":\"weekly\",\"e\":\"a@example.com\",\"i\":\"2026-01-01\",\"x\":\"2026-02-01\",\"o\":\"O\"}"));
    }
}
