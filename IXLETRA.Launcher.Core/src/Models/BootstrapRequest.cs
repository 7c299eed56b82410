namespace IXLETRA.Launcher.Core.Models;

/// <summary>
/// Query of the bootstrap call; any value may be null, and BackendClient leaves null pairs out.
/// </summary>
public sealed record BootstrapRequest(
    string? Os,
    string? Arch,
    string? Mode,
    string? Channel,
    string? LauncherVersion,
    Guid? InstallId);
