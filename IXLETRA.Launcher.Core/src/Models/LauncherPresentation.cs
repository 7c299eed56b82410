/*
 * Immutable record bundling a logo address, background image addresses, a rotation interval and
 * named links.
 */
namespace IXLETRA.Launcher.Core.Models;

public sealed record LauncherPresentation(
    Uri LogoUrl,
    IReadOnlyList<Uri> BackgroundUrls,
    int BackgroundRotationSeconds,
    IReadOnlyDictionary<string, Uri> Links);
