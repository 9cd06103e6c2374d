using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PubgRegionLauncher.Tests;

/// <summary>
/// The update's signature, size and checksum rules, with a key the test makes.
/// </summary>
public sealed class UpdateTests
{
    private static readonly AsymmetricCipherKeyPair Key = MakeKey();

    private static AsymmetricCipherKeyPair MakeKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static byte[] PublicKey => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Key.Public).GetDerEncoded();

    private static ReleaseManifest Signed(ReleaseManifest manifest)
    {
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, Key.Private);
        var payload = UpdateService.SigningPayload(manifest);
        signer.BlockUpdate(payload, 0, payload.Length);
        return manifest with { Signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }

    private static readonly ReleaseManifest Release = new("2.0.0", "https://bririlia.ru/other/kasbuster/update-download.php?file=2.0.0", new string('a', 64), 1_048_576, false, "Notes\nwith lines", "");

    [Fact]
    public void ValidateTakesOnlyASignedManifestWithinTheRules()
    {
        var signed = Signed(Release);
        Assert.True(UpdateService.Validate(signed, PublicKey));
        // The hash's letter case is not part of the payload.
        Assert.True(UpdateService.Validate(signed with { Sha256 = new string('A', 64) }, PublicKey));
        Assert.False(UpdateService.Validate(signed with { Version = "2.0.1" }, PublicKey));
        Assert.False(UpdateService.Validate(Signed(Release with { Url = "https://example.com/other/kasbuster/update-download.php" }), PublicKey));
        Assert.False(UpdateService.Validate(Signed(Release with { Size = 262_144_001 }), PublicKey));
        Assert.False(UpdateService.Validate(signed with { Signature = "not base64" }, PublicKey));
        Assert.False(UpdateService.Validate(signed with { Signature = "AAAA" }, PublicKey));
        Assert.False(UpdateService.Validate(signed, [.. PublicKey, 0]));
        Assert.False(UpdateService.Validate(signed, [1, 2, 3]));
    }

    [Fact]
    public async Task VerifyAndCommitMovesOnlyAFileWithTheExpectedHash()
    {
        var folder = Harness.TemporaryFolder();
        var download = Path.Combine(folder, "update.download");
        var destination = Path.Combine(folder, "update.exe");
        File.WriteAllText(download, "new build");
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(download))).Replace("-", "");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.VerifyAndCommitAsync(download, destination, new string('0', 64), CancellationToken.None));
        Assert.False(File.Exists(destination));
        await UpdateService.VerifyAndCommitAsync(download, destination, hash.ToLowerInvariant(), CancellationToken.None);
        Assert.Equal("new build", File.ReadAllText(destination));
        Assert.False(File.Exists(download));
    }
}
