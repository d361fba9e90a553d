/*
 * Tests the signed Windows update source: checking signed release feeds and downloading a package.
 * One RSA key, made fresh for each test run, signs every feed built here, and its public half is
 * exported as PEM for the verifier. Feed wraps a small release list in a signed envelope, and each
 * argument changes one thing to show what the verifier turns away. The download test serves the
 * package from a local listener that ignores Range headers.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Misatra.Windows;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Misatra.Tests;

public class UpdateFeedTests
{
    /// <summary>
    /// Shared by all tests, so feeds and the public key given to the verifier always match unless a
    /// test passes another key.
    /// </summary>
    static readonly RSA Signer = RSA.Create(2048);

    /// <summary>The signer's public key as a SubjectPublicKeyInfo PEM, the form the build embeds.</summary>
    static string PublicKey(RSA rsa)
    {
        // false exports only the public modulus and exponent.
        var key = rsa.ExportParameters(false);
        var inner = new AsnWriter(AsnEncodingRules.DER);
        using (inner.PushSequence())
        {
            // This inner sequence is the PKCS#1 RSAPublicKey that later sits inside the BIT
            // STRING.
            inner.WriteIntegerUnsigned(key.Modulus);
            inner.WriteIntegerUnsigned(key.Exponent);
        }
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            using (info.PushSequence())
            {
                // rsaEncryption algorithm identifier, whose parameters must be an explicit NULL.
                info.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                info.WriteNull();
            }
            info.WriteBitString(inner.Encode());
        }
        // InsertLineBreaks wraps the base64 at 76 characters, as PEM expects.
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(info.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }

    static byte[] Feed(string channel = "win-x64", string fileName = "SollaZa-1.2.0-full.nupkg", RSA? signer = null)
    {
        var asset = new { PackageId = "SollaZa", Version = "1.2.0", Type = "Full", FileName = fileName, SHA1 = new string('a', 40), SHA256 = new string('b', 64), Size = 1234 };
        // Releases is serialized on its own, so the payload carries it as a JSON string, not a
        // nested object.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { Channel = channel, Releases = JsonSerializer.Serialize(new { Assets = new[] { asset } }) });
        // The signature covers the exact payload bytes, which travel base64-encoded, so no
        // re-serialization can change what was signed.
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
        // Only the signing key differs, so this must fail on the signature.
        Assert.Throws<CryptographicException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed(signer: other), "win-x64", PublicKey(Signer)));
        Assert.Throws<InvalidDataException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed("win-arm64"), "win-x64", PublicKey(Signer)));
        // The signature is valid; only the parent-directory segment in the file name is at fault.
        Assert.Throws<InvalidDataException>(() => SignedWindowsUpdateSource.VerifyFeed(Feed(fileName: "../SollaZa-1.2.0-full.nupkg"), "win-x64", PublicKey(Signer)));
    }

    [Fact]
    public async Task PackageOverOneRangeIsDownloadedFromAServerThatIgnoresRange()
    {
        // 8,388,608 + 10 = 8,388,618 bytes; the seeded Random keeps the content the same on every
        // run.
        var package = new byte[(8 << 20) + 10];
        new Random(1).NextBytes(package);
        // Port 0 lets the OS choose a free port, which is released so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Every request gets the whole package with 200, whatever its Range.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.ContentLength64 = package.Length;
                await context.Response.OutputStream.WriteAsync(package, 0, package.Length);
                context.Response.Close();
            }
        });
        var source = new SignedWindowsUpdateSource("x64");
        // The feed's host is a build setting; here it points at the local server.
        typeof(SimpleWebSource).GetField("<BaseUri>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(source, new Uri($"http://127.0.0.1:{port}/updates/windows-x64/"));
        var file = Path.GetTempFileName();
        try
        {
            await source.DownloadReleaseEntry(NullVelopackLogger.Instance, new VelopackAsset { FileName = "SollaZa-1.2.0-full.nupkg", Size = package.Length }, file, null, CancellationToken.None);
            // A downloader that appended a full 200 reply for each range would leave a longer file
            // and fail here.
            Assert.True(package.SequenceEqual(File.ReadAllBytes(file)));
        }
        finally { File.Delete(file); }
    }
}
