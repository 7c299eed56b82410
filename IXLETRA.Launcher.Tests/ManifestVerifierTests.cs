/*
 * Tests that a signed pack manifest is accepted only when its bytes, key and contents all match.
 * Sign signs bytes from Manifest with one P-256 key, and Verifier trusts that key's public half
 * under one key id. Context supplies the expected pack, channel, platform, launcher version and
 * allowed download hosts. The default manifest passes, and each changed argument should make it
 * fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Models;
using IXLETRA.Launcher.Core.Security;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class ManifestVerifierTests
{
    /// <summary>
    /// New for each test instance, and shared by Sign and Verifier, so signatures from this key
    /// verify only within the same test.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The $$ raw string keeps single braces literal and interpolates only {{path}} and {{host}},
    /// so variants differ from the default in the one file entry alone; pack, version, channel and
    /// platform match Context().
    /// </summary>
    private static byte[] Manifest(string path = "BepInEx/plugins/Ixletra.dll", string host = "cdn.ixletra.invalid") => Encoding.UTF8.GetBytes($$"""
        {
          "schemaVersion": 1, "packId": "ixletra", "version": "2026.12.1", "channel": "stable", "platform": "windows",
          "game": { "steamAppId": 892970, "minimumVersion": "0.219", "maximumVersion": "0.220" },
          "compatibility": { "minimumLauncherVersion": "1.0.0", "serverProtocolVersion": 1 },
          "publishedAtUtc": "2026-12-01T00:00:00Z",
          "managedRoots": ["BepInEx/plugins"], "allowedRootFiles": ["winhttp.dll"],
          "files": [ { "path": "{{path}}", "sha256": "{{new string('a', 64)}}", "size": 6, "url": "https://{{host}}/Ixletra.dll", "policy": "replace", "executable": false } ],
          "delete": ["BepInEx/plugins/Old.dll"],
          "releaseNotes": { "fr": "Nouvelle version" }
        }
        """);

    /// <summary>
    /// Both the lowercase hex SHA-256 and the signature cover exactly the given bytes, so any
    /// change to the bytes after signing leaves the envelope disagreeing with them.
    /// </summary>
    private byte[] Sign(byte[] manifest, string keyId = "release-2026") => JsonSerializer.SerializeToUtf8Bytes(new ManifestSignatureEnvelope(
        1, keyId, "ECDSA-P256-SHA256", Convert.ToHexStringLower(SHA256.HashData(manifest)), Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256))));

    /// <summary>
    /// Only Sign's default key id is trusted; signing with any other id gives an envelope whose key
    /// cannot be found.
    /// </summary>
    private ManifestVerifier Verifier() => new(new Dictionary<string, string> { ["release-2026"] = _key.ExportSubjectPublicKeyInfoPem() });

    /// <summary>
    /// The host set holds only Manifest's default host, so a file URL on any other host is out of
    /// policy.
    /// </summary>
    private static ManifestVerificationContext Context(string channel = "stable") =>
        new("ixletra", "2026.12.1", channel, "windows", "1.2.0", new HashSet<string> { "cdn.ixletra.invalid" });

    [Fact]
    public async Task Verify_AcceptsTheSignedManifestFetchedThroughTheBackend()
    {
        using var server = new LocalHttpServer();
        var manifest = Manifest();
        server.Files["/manifests/pack.json"] = manifest;
        server.Files["/manifests/pack.sig"] = Sign(manifest);
        server.Files["/api/v1/bootstrap"] = Encoding.UTF8.GetBytes(TestFiles.BootstrapJson(server["manifests/pack.json"], server["manifests/pack.sig"]));
        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        var backend = new BackendClient(http);
        var release = (await backend.GetBootstrapAsync(new BootstrapRequest("windows", "x64", "legacy", "stable", "1.2.0", null), CancellationToken.None)).Modpack!;

        var manifestBytes = await backend.DownloadManifestBytesAsync(release.ManifestUrl, CancellationToken.None);
        var signatureBytes = await backend.DownloadSignatureAsync(release.SignatureUrl, CancellationToken.None);

        // The context comes from the release the backend returned, so the served pack id, version,
        // channel and platform must agree with the manifest.
        var verified = Verifier().Verify(
            manifestBytes,
            signatureBytes,
            new ManifestVerificationContext(release.Id, release.Version, release.Channel, release.Platform, "1.2.0", new HashSet<string> { "cdn.ixletra.invalid" }));

        Assert.Equal("release-2026", verified.SigningKeyId);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(manifest)), verified.ManifestSha256);
        Assert.Equal("BepInEx/plugins/Ixletra.dll", Assert.Single(verified.Manifest.Files).Path);
        Assert.Equal(["BepInEx/plugins/Old.dll"], verified.Manifest.Delete);
    }

    [Fact]
    public void Verify_RefusesATamperedUnknownOrOutOfPolicyManifest()
    {
        var manifest = Manifest();
        // Flips one bit of the third-from-last byte while the signature still covers the untouched
        // bytes.
        var tampered = (byte[])manifest.Clone();
        tampered[^3] ^= 0x20;
        var otherHost = Manifest(host: "elsewhere.invalid");
        var escaping = Manifest(path: "../winhttp.dll");

        // Apart from the tampered case, every variant carries a valid signature, so only the key
        // lookup, host policy, path check or channel comparison can reject it; the last asks for
        // "beta" against a "stable" manifest.
        Assert.Throws<ManifestValidationException>(() => Verifier().Verify(tampered, Sign(manifest), Context()));
        Assert.Throws<ManifestValidationException>(() => Verifier().Verify(manifest, Sign(manifest, "unknown"), Context()));
        Assert.Throws<ManifestValidationException>(() => Verifier().Verify(otherHost, Sign(otherHost), Context()));
        Assert.Throws<ManifestValidationException>(() => Verifier().Verify(escaping, Sign(escaping), Context()));
        Assert.Throws<ManifestValidationException>(() => Verifier().Verify(manifest, Sign(manifest), Context("beta")));
    }
}
