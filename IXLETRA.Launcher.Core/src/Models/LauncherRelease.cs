/*
 * Immutable launcher version info: minimum and latest versions, mandatory-update flag, and update
 * feed URI.
 */
namespace IXLETRA.Launcher.Core.Models;

public sealed record LauncherRelease(
    string MinimumVersion,
    string LatestVersion,
    bool MandatoryUpdate,
    Uri UpdateFeedUrl);
