using System.Security.Cryptography;
using System.Text;

namespace FieldbusAnalyzer.Infrastructure.License;

/// <summary>The outcome of a licence check; CustomerId is null unless Valid.</summary>
public record LicenseInfo(bool Valid, string? CustomerId);

/// <summary>
/// A licence key is "payload.signature", both base64url: the payload is the customer id in
/// UTF-8, the signature ECDSA P-256 with SHA-256 (r||s, 64 bytes) over the payload bytes. Only
/// the public key is embedded, so keys can be checked here but never made here.
/// </summary>
public static class LicenseValidator
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0d/SD3k5cVKQNzyoCT1elpqDxvJyhVM/8+yXzw1UJqhzf7XR9AQ68XoduPP/GNNLfcrwrdV/iIv1n0J7sdDpxg==";

    private static readonly LicenseInfo Invalid = new(false, null);

    public static LicenseInfo Validate(string? key)
    {
        var parts = key?.Trim().Split('.');
        if (parts is not { Length: 2 }) return Invalid;
        try
        {
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            if (payload.Length == 0) return Invalid;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                ? new LicenseInfo(true, Encoding.UTF8.GetString(payload))
                : Invalid;
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return Invalid; }
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
