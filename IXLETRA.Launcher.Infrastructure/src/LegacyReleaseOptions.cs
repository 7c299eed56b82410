/*
 * Groups the release download and version URLs with the insecure-HTTP settings, and pairs the
 * Valheim and modpack version strings; both overlay URLs default to null.
 */
using System;

namespace IXLETRA.Launcher.Infrastructure;

public sealed record LegacyReleaseOptions(
    Uri ValheimArchiveUrl,
    Uri ModpackArchiveUrl,
    Uri ConfigArchiveUrl,
    Uri ValheimVersionUrl,
    Uri ModpackVersionUrl,
    string AllowedInsecureHost,
    bool AllowInsecureHttp,
    Uri? ModpackOverlayArchiveUrl = null,
    Uri? ModpackOverlayVersionUrl = null);

public sealed record LegacyReleaseState(string ValheimVersion, string ModpackVersion);
