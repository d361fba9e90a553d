using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Misatra.Windows;

namespace Misatra.Tests;

public class UpdateFeedTests
{
    static readonly RSA Signer = RSA.Create(2048);

    /// <summary>The signer's public key as a SubjectPublicKeyInfo PEM, the form the build embeds.</summary>
    static string PublicKey(RSA rsa)
    {
        var key = rsa.ExportParameters(false);
        var inner = new AsnWriter(AsnEncodingRules.DER);
        using (inner.PushSequence())
        {
            inner.WriteIntegerUnsigned(key.Modulus);
            inner.WriteIntegerUnsigned(key.Exponent);
        }
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            using (info.PushSequence())
            {
                info.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                info.WriteNull();
            }
            info.WriteBitString(inner.Encode());
        }
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(info.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }

    static byte[] Feed(string channel = "win-x64", string fileName = "SollaZa-1.2.0-full.nupkg", RSA? signer = null)
    {
        var asset = new { PackageId = "SollaZa", Version = "1.2.0", Type = "Full", FileName = fileName, SHA1 = new string('a', 40), SHA256 = new string('b', 64), Size = 1234 };
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { Channel = channel, Releases = JsonSerializer.Serialize(new { Assets = new[] { asset } }) });
        var signature = (signer ?? Signer).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
    }

    [Fact]
    public void GoodFeedGivesItsRelease()
    {
        var feed = SignedWindowsUpdateSource.VerifyFeed(Feed(), "win-x64", PublicKey(Signer));
        Assert.Equal("1.2.0", Assert.Single(feed.Assets).Version!.ToString());
    }

    [Fact]
    public void FeedIsRefusedWhenSignedByAnotherKeyForAnotherChannelOrWithABadAsset()
    {
        using var other = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed(signer: other), "win-x64", PublicKey(Signer)));
        Assert.Throws<InvalidDataException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed("win-arm64"), "win-x64", PublicKey(Signer)));
        Assert.Throws<InvalidDataException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed(fileName: "../SollaZa-1.2.0-full.nupkg"), "win-x64", PublicKey(Signer)));
    }
}
