/*
 * Defines the JSON shapes of the signature envelope and of each manifest file entry.
 * JsonPropertyName fixes the camelCase wire names regardless of the C# property names.
 */
using System;
using System.Text.Json.Serialization;

namespace IXLETRA.Launcher.Core.Models;

public sealed record ManifestSignatureEnvelope(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("manifestSha256")] string ManifestSha256,
    [property: JsonPropertyName("signature")] string Signature);

public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("url")] Uri Url,
    [property: JsonPropertyName("policy")] string Policy,
    [property: JsonPropertyName("executable")] bool Executable);

/// <summary>
/// Carries the manifest together with the hash string and key id that Verify returns.
/// </summary>
public sealed record VerifiedManifest(
    ModpackManifest Manifest,
    string ManifestSha256,
    string SigningKeyId);
