/*
 * Authenticates a modpack manifest by parsing its signature envelope, picking the trusted PEM key
 * by key id, matching the SHA-256 of the raw bytes and checking the ECDSA signature over those
 * same bytes. Only after that is the manifest deserialized. The parsed manifest must then match
 * the pack, version, channel and platform that the context expects, must need no newer launcher,
 * and must name only valid relative paths, 64-digit hex hashes and HTTPS URLs on allowed hosts.
 * Every refusal, including malformed JSON reported through Parse, surfaces as
 * ManifestValidationException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Models;

namespace IXLETRA.Launcher.Core.Security;

/// <summary>
/// Checks the detached signature of a modpack manifest against trusted ECDSA P-256 keys (key id to
/// PEM public key) before the manifest is parsed, then checks the manifest against the context.
/// </summary>
public sealed class ManifestVerifier(IReadOnlyDictionary<string, string> trustedKeys) : IManifestVerifier
{
    /// <summary>
    /// The envelope must carry exactly this text; any other algorithm name is refused before a key
    /// is even looked up.
    /// </summary>
    private const string Algorithm = "ECDSA-P256-SHA256";

    /// <summary>
    /// Reads camelCase JSON as BackendClient does; a missing or null required value fails the parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public VerifiedManifest Verify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        ManifestVerificationContext context)
    {
        var envelope = Parse<ManifestSignatureEnvelope>(signatureEnvelopeBytes, "La signature du manifeste");
        if (envelope.SchemaVersion != 1 || envelope.Algorithm != Algorithm)
        {
            throw new ManifestValidationException("Le format de la signature du manifeste n'est pas pris en charge.");
        }
        // Only keys given to the constructor can verify, so an envelope cannot bring its own key.
        if (!trustedKeys.TryGetValue(envelope.KeyId, out var publicKeyPem))
        {
            throw new ManifestValidationException($"La clé de signature '{envelope.KeyId}' n'est pas reconnue.");
        }

        // The digest is lower-case hex but is compared ignoring case, so an envelope written in
        // upper-case hex still matches.
        var manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
        if (!string.Equals(manifestSha256, envelope.ManifestSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new ManifestValidationException("L'empreinte SHA-256 du manifeste ne correspond pas.");
        }

        // The PEM key is imported on each call, and the key object is disposed when Verify
        // returns.
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(publicKeyPem);
        // Base64 text never decodes to more bytes than it has characters, so its length is enough
        // for the buffer. TryFromBase64String returns false on bad text instead of throwing, and
        // only the signatureLength bytes it wrote are verified.
        var signature = new byte[envelope.Signature.Length];
        if (!Convert.TryFromBase64String(envelope.Signature, signature, out var signatureLength) ||
            !publicKey.VerifyData(manifestBytes, signature.AsSpan(0, signatureLength), HashAlgorithmName.SHA256))
        {
            throw new ManifestValidationException("La signature du manifeste est invalide.");
        }

        // Only now, with the bytes proven authentic, is the manifest itself read.
        var manifest = Parse<ModpackManifest>(manifestBytes, "Le manifeste");
        // The context pins the release, so a correctly signed manifest for another pack, version,
        // channel or platform is still refused.
        if (manifest.SchemaVersion != 1 ||
            manifest.PackId != context.ExpectedPackId ||
            manifest.Version != context.ExpectedPackVersion ||
            manifest.Channel != context.ExpectedChannel ||
            manifest.Platform != context.ExpectedPlatform)
        {
            throw new ManifestValidationException("Le manifeste ne correspond pas à la release attendue.");
        }
        // If either version fails to parse, this counts as too old. For example, a minimum of
        // "1.2.0" against launcher "1.1.9" throws, while "1.2.0" against "1.2.0" passes.
        if (!Version.TryParse(manifest.Compatibility.MinimumLauncherVersion, out var minimumLauncher) ||
            !Version.TryParse(context.LauncherVersion, out var launcher) ||
            minimumLauncher > launcher)
        {
            throw new ManifestValidationException("Ce modpack demande une version plus récente du launcher.");
        }
        foreach (var file in manifest.Files)
        {
            // Normalize is called only so that it throws; the normalized value is discarded.
            ManifestPath.Normalize(file.Path);
            // Length 64 together with all hex digits accepts exactly a SHA-256 digest written in
            // either case.
            if (file.Sha256.Length != 64 || !file.Sha256.All(char.IsAsciiHexDigit))
            {
                throw new ManifestValidationException($"L'empreinte du fichier '{file.Path}' est invalide.");
            }
            // Relative URLs, plain HTTP and hosts missing from the context's set are all refused.
            if (!file.Url.IsAbsoluteUri ||
                file.Url.Scheme != Uri.UriSchemeHttps ||
                !context.AllowedDownloadHosts.Contains(file.Url.Host))
            {
                throw new ManifestValidationException($"L'adresse de téléchargement de '{file.Path}' n'est pas autorisée.");
            }
        }
        // Paths to delete get the same relative-path rule as paths to download.
        foreach (var path in manifest.Delete)
        {
            ManifestPath.Normalize(path);
        }
        return new VerifiedManifest(manifest, manifestSha256, envelope.KeyId);
    }

    private static T Parse<T>(ReadOnlySpan<byte> json, string subject)
    {
        try
        {
            // A body that is the JSON literal null deserializes to null. It is turned into a
            // JsonException so that it gets the same message as malformed JSON.
            return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new ManifestValidationException($"{subject} n'est pas un JSON valide.");
        }
    }
}
