/*
 * Declares the services the launcher core relies on: fetching a bootstrap response, downloading
 * manifest and signature bytes, verifying those bytes, finding Steam installations and starting
 * the game. Verification checks the bytes against an expected pack, version, channel, platform,
 * launcher version and set of allowed download hosts. The byte arrays returned by the two download
 * methods match the two inputs that Verify takes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IXLETRA.Launcher.Core.Models;

namespace IXLETRA.Launcher.Core.Abstractions;

public sealed record ManifestVerificationContext(
    string ExpectedPackId,
    string ExpectedPackVersion,
    string ExpectedChannel,
    string ExpectedPlatform,
    string LauncherVersion,
    IReadOnlySet<string> AllowedDownloadHosts);

/// <summary>
/// Unless the caller overrides them, the console is enabled and Vulkan is off.
/// </summary>
public sealed record GameLaunchRequest(
    string ConnectAddress,
    bool EnableConsole = true,
    bool UseVulkan = false);

public interface IBackendClient
{
    Task<BootstrapResponse> GetBootstrapAsync(BootstrapRequest request, CancellationToken cancellationToken);

    Task<byte[]> DownloadManifestBytesAsync(Uri manifestUri, CancellationToken cancellationToken);

    Task<byte[]> DownloadSignatureAsync(Uri signatureUri, CancellationToken cancellationToken);
}

public interface IGameLauncher
{
    Task LaunchAsync(GameLaunchRequest request, CancellationToken cancellationToken);
}

public interface IManifestVerifier
{
    VerifiedManifest Verify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        ManifestVerificationContext context);
}

public interface ISteamLocator
{
    Task<IReadOnlyList<SteamInstallation>> FindInstallationsAsync(CancellationToken cancellationToken);
}
