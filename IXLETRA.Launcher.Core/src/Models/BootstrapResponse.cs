/*
 * Immutable record holding one bootstrap reply: API version, server time, launcher, server and
 * announcements, with nullable modpack and presentation.
 */
using System.Text.Json.Serialization;

namespace IXLETRA.Launcher.Core.Models;

public sealed record BootstrapResponse(
    int ApiVersion,
    DateTimeOffset ServerTimeUtc,
    LauncherRelease Launcher,
    ServerStatus Server,
    ModpackRelease? Modpack,
    IReadOnlyList<Announcement> Announcements,
    LauncherPresentation? Presentation);
