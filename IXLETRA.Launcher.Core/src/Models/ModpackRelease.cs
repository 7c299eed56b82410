/*
 * Immutable modpack release description with manifest and signature URIs, publish time, and
 * minimum free bytes required.
 */
namespace IXLETRA.Launcher.Core.Models;

public sealed record ModpackRelease(
    string Id,
    string Channel,
    string Version,
    string Platform,
    Uri ManifestUrl,
    Uri SignatureUrl,
    DateTimeOffset PublishedAtUtc,
    long MinimumFreeBytes);
