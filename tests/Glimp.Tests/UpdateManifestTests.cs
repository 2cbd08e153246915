/*
 * Signs a manifest with a P-256 key made for this test run, then checks three things. Problem
 * finds nothing wrong with the signed manifest and HasValidSignature accepts it. Changing any
 * signed field, the signature or the key makes verification fail. Problem's message names the
 * field that holds a bad value.
 */
using System.Security.Cryptography;
using System.Text;
using Glimp.Services;

namespace Glimp.Tests;

public class UpdateManifestTests
{
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The public key is exported as Base64 SubjectPublicKeyInfo, the form HasValidSignature is
    /// given here.
    /// </summary>
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    // Upper case, as PowerShell's Get-FileHash writes it; the signed text has it in lower case.
    const string Sha = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

    // Signs the documented text: UTF-8, version, file, size and lower-case sha256 on their own
    // lines with no line break after the last; DER signature in Base64.
    static UpdateManifest Signed() => new()
    {
        Version = "0.3.2",
        File = "GlimpSetup-0.3.2.exe",
        Size = 4194304,
        Sha256 = Sha,
        Signature = Convert.ToBase64String(Key.SignData(
            Encoding.UTF8.GetBytes("0.3.2\nGlimpSetup-0.3.2.exe\n4194304\n" + Sha.ToLowerInvariant()),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    };

    [Fact]
    public void SignedManifest_IsUsable_AndVerifiesWithThePublicKey()
    {
        var manifest = Signed();
        Assert.Null(manifest.Problem());
        Assert.True(manifest.HasValidSignature(PublicKey));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("file")]
    [InlineData("size")]
    [InlineData("sha256")]
    [InlineData("malformed signature")]
    [InlineData("malformed key")]
    public void ChangedOrMalformed_DoesNotVerify(string change)
    {
        // Each row changes exactly one thing, so a failed check shows that this one thing is
        // covered by the signature or the parsing.
        var manifest = Signed();
        var key = PublicKey;
        switch (change)
        {
            case "version": manifest.Version = "0.3.3"; break;
            case "file": manifest.File = "Other.exe"; break;
            // The size line of the signed text becomes 4194305 instead of 4194304.
            case "size": manifest.Size++; break;
            // Sixty-four zeros still form a well-shaped hash, so only the signature check can
            // reject it.
            case "sha256": manifest.Sha256 = new string('0', 64); break;
            case "malformed signature": manifest.Signature = "not Base64!"; break;
            // "AAAA" is valid Base64 but is not a key, so decoding succeeds and importing the key
            // fails.
            case "malformed key": key = "AAAA"; break;
        }
        // A malformed signature or key must yield false; an exception would fail the test.
        Assert.False(manifest.HasValidSignature(key));
    }

    [Theory]
    [InlineData("version", "0.3.x", "0.3.x")]
    [InlineData("file", @"..\GlimpSetup.exe", @"..\GlimpSetup.exe")]
    [InlineData("file", "C:GlimpSetup.exe", "C:GlimpSetup.exe")]
    [InlineData("file", "..", "..")]
    [InlineData("sha256", "9f86d081", "sha256")]
    [InlineData("sha256", "zz86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08", "sha256")]
    [InlineData("signature", "", "signed")]
    public void Problem_NamesWhatIsWrong(string field, string value, string named)
    {
        // Each row breaks one field of an otherwise usable manifest, so the message must come from
        // that field. Paths are named by their own value, while bad hashes and an empty signature
        // are named by the words "sha256" and "signed".
        var manifest = Signed();
        switch (field)
        {
            case "version": manifest.Version = value; break;
            case "file": manifest.File = value; break;
            case "sha256": manifest.Sha256 = value; break;
            case "signature": manifest.Signature = value; break;
        }
        Assert.Contains(named, manifest.Problem());
    }
}
