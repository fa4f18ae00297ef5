/*
 * Creates and checks signed license keys. Create maps a License to a payload with one-letter JSON
 * names, serializes it to UTF-8, signs those bytes with ECDSA over SHA-256 in DER form, and joins
 * the prefix, the base64url payload, a dot and the base64url signature. Verify reverses this: it
 * removes whitespace, checks the prefix and the two dot-separated parts, decodes both, checks the
 * signature over the decoded payload bytes, and only then parses them back into a License.
 * Malformed keys come back as a null license with a message for the user.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalroLia.Core.Licensing;

/// <summary>
/// The customer's license key: <c>PS1-</c> + base64url(JSON) + <c>.</c> +
/// base64url(ECDSA P-256 signature).
///
/// The JSON:
/// <c>{"y":years,"e":"email","p":"monthly|annual|trial","i":"yyyy-MM-dd","x":"yyyy-MM-dd","o":"order"}</c>.
/// Expiry travels in the key itself, so the key is the single source of truth.
/// </summary>
public static class LicenseKey
{
    /// <summary>
    /// Compared ordinally, so a lowercase "ps1-" is rejected.
    /// </summary>
    public const string Prefix = "PS1-";

    public static string Create(License license, ECDsa privateKey)
    {
        // One year is stored as 0 so the WhenWritingDefault attribute drops "y"; Years 3 writes
        // "y":3, while Years 1 writes no "y" and Verify restores it to 1.
        var payload = new Payload
        {
            Email = license.Email,
            Plan = license.Plan switch
            {
                LicensePlan.Annual => "annual",
                LicensePlan.Trial => "trial",
                _ => "monthly",
            },
            Issued = license.Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Expires = license.Expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Order = license.Order,
            Years = license.Years > 1 ? license.Years : 0,
        };
        // The signature covers these exact bytes, and Verify checks the decoded bytes, never
        // re-serialized JSON, so property order and spacing need not be reproduced.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        // DER rather than the 64-byte raw form: .NET 8 accepts both, but DER keeps the key
        // decodable by any off-the-shelf ECDSA library.
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // Base64url uses no '.', so the single dot is the only separator Verify can find.
        return Prefix + B64Url(json) + "." + B64Url(sig);
    }

    /// <summary>Null license + a human-readable reason on failure.</summary>
    public static (License? License, string? Error) Verify(string key, string publicKeyPem)
    {
        // Whitespace is dropped anywhere, so a key wrapped across lines in an email still
        // verifies; a null key becomes empty and fails the prefix check.
        var s = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            return (null, "That doesn't look like a JalroLia license key. Keys start with PS1-.");
        // No dot or more than one dot gives a part count other than 2.
        var parts = s[Prefix.Length..].Split('.');
        if (parts.Length != 2)
            return (null, "This license key is incomplete. Copy the whole key from your email.");

        byte[] payload, sig;
        try
        {
            // Characters outside the base64url alphabet, or a length that leaves one spare
            // character, raise FormatException here.
            payload = FromB64Url(parts[0]);
            sig = FromB64Url(parts[1]);
        }
        catch (FormatException)
        {
            return (null, "This license key is incomplete. Copy the whole key from your email.");
        }

        using var ecdsa = ECDsa.Create();
        // A malformed PEM throws from this call instead of returning a message.
        ecdsa.ImportFromPem(publicKeyPem);
        if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            return (null, "This license key isn't valid. Check that you copied it exactly, or contact support.");

        try
        {
            // A payload of JSON null yields null here, and the member access below then throws
            // into the catch.
            var p = JsonSerializer.Deserialize<Payload>(payload)!;
            // Matching is case-insensitive, and any unknown plan word reads as Monthly.
            var plan = p.Plan.ToLowerInvariant() switch
            {
                "annual" => LicensePlan.Annual,
                "trial" => LicensePlan.Trial,
                _ => LicensePlan.Monthly,
            };
            // A missing date leaves "" and ParseExact throws, which the catch turns into the
            // unreadable-key message; a missing or zero year count becomes 1.
            var license = new License(p.Email,
                plan,
                DateTime.ParseExact(p.Issued, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(p.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                p.Order,
                Math.Max(1, p.Years));
            return (license, null);
        }
        catch (Exception)
        {
            return (null, "This license key couldn't be read. Contact support.");
        }
    }

    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the trimmed padding: a length of 10 gives (4 - 2) % 4 = 2 '=' characters, and a
        // length of 8 gives (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private sealed class Payload
    {
        [JsonPropertyName("p")] public string Plan { get; set; } = "";
        [JsonPropertyName("e")] public string Email { get; set; } = "";
        [JsonPropertyName("i")] public string Issued { get; set; } = "";
        [JsonPropertyName("x")] public string Expires { get; set; } = "";
        [JsonPropertyName("o")] public string Order { get; set; } = "";
        [JsonPropertyName("y")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Years { get; set; }
    }
}
