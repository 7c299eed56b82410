/*
 * Immutable records describing a modpack release: its game and launcher compatibility bounds, file
 * lists and keyed release notes.
 */
namespace IXLETRA.Launcher.Core.Models;

/// <summary>
/// Version bounds are kept as plain strings rather than parsed versions.
/// </summary>
public sealed record GameCompatibility(int SteamAppId, string MinimumVersion, string MaximumVersion);
public sealed record PackCompatibility(string MinimumLauncherVersion, int ServerProtocolVersion);

/// <summary>
/// The game and pack compatibility data sit in nested records, and the collections are exposed
/// through read-only interfaces.
/// </summary>
public sealed record ModpackManifest(
    int SchemaVersion,
    string PackId,
    string Version,
    string Channel,
    string Platform,
    GameCompatibility Game,
    PackCompatibility Compatibility,
    DateTimeOffset PublishedAtUtc,
    IReadOnlyList<string> ManagedRoots,
    IReadOnlyList<string> AllowedRootFiles,
    IReadOnlyList<ManifestFile> Files,
    IReadOnlyList<string> Delete,
    IReadOnlyDictionary<string, string> ReleaseNotes);
