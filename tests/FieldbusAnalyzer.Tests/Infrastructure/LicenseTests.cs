/*
 * Checks that LicenseValidator refuses keys and reports them as LicenseInfo(false, null). The keys
 * are blank, malformed in either dot-separated Base64 part, or well formed but signed with random
 * bytes.
 */
using System.Security.Cryptography;
using System.Text;
using FieldbusAnalyzer.Infrastructure.License;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public class LicenseTests
{
    [Theory]
    [InlineData("   ")]
    [InlineData("!!.??")]
    [InlineData(".AAAA")]
    public void Validate_RefusesBlankOrMalformedKey(string key)
        => Assert.Equal(new LicenseInfo(false, null), LicenseValidator.Validate(key));

    [Fact]
    public void Validate_RefusesWellFormedKeyWithBogusSignature()
    {
        // The key is built as Base64 text, a dot, then 64 random bytes in Base64, so only the
        // signature check can reject it.
        var key = Convert.ToBase64String(Encoding.UTF8.GetBytes("ACME-0001")) + "."
                + Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        Assert.Equal(new LicenseInfo(false, null), LicenseValidator.Validate(key));
    }
}
