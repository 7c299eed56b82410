/*
 * Runs one launch from start to finish. It first gives the update command lines a chance to run.
 * It then fetches the bootstrap from the backend named by IXLETRA_BACKEND_URL, prints the server
 * and its announcements and signals that it is ready. After that it finds or installs the game,
 * brings the legacy modpack up to date, applies the launch config and starts the game connected to
 * the server address.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Models;
using IXLETRA.Launcher.Infrastructure;

// The example launcher: the shortest caller that sets the libraries going, in the launcher's order.
if (LauncherUpdateRuntime.TryHandleCommandLine(args))
{
    // An update command line was handled, so this run ends without launching the game.
    return 0;
}

var launcherRoot = AppContext.BaseDirectory;
var backend = new Uri(Environment.GetEnvironmentVariable("IXLETRA_BACKEND_URL")
    ?? throw new InvalidOperationException("La variable IXLETRA_BACKEND_URL n'est pas définie."));
using var http = new HttpClient { BaseAddress = backend };
// Version?.ToString(3) sends major.minor.build, or null so that the pair is left out; the last
// argument, null, omits the install id.
var bootstrap = await new BackendClient(http).GetBootstrapAsync(
    new BootstrapRequest(
        OperatingSystem.IsWindows() ? "windows" : "linux",
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        "legacy",
        "stable",
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
        null),
    CancellationToken.None);
var server = bootstrap.Server;
Console.WriteLine($"{server.DisplayName} : {server.Status}, {server.OnlinePlayers}/{server.MaxPlayers} joueurs");
foreach (var announcement in bootstrap.Announcements)
{
    Console.WriteLine("Annonce : " + announcement.Title);
}
// This point is reached only after the backend has answered; the update test expects a run that
// gets this far to commit the launcher transaction.
LauncherUpdateRuntime.SignalReady();

var platform = OperatingSystem.IsWindows() ? LegacyPlatformProfile.Windows : LegacyPlatformProfile.Linux;
string? gameDirectory = null;
// Where the profile installs no game archive, the game must already exist in Steam, and the first
// installation found is used.
if (!platform.InstallsGameArchive)
{
    var installations = await new SteamLocator(platform: platform).FindInstallationsAsync(CancellationToken.None);
    if (installations.Count == 0)
    {
        Console.Error.WriteLine("Valheim est introuvable dans Steam : installez d'abord la version Linux native avec Steam.");
        return 1;
    }
    gameDirectory = installations[0].GameDirectory;
}

var options = new LegacyReleaseOptions(
    new Uri(backend, "legacy/Valheim.zip"),
    new Uri(backend, "legacy/modpack.zip"),
    new Uri(backend, "legacy/Config.zip"),
    new Uri(backend, "legacy/valheim_datetime.txt"),
    new Uri(backend, "legacy/modpack_datetime.txt"),
    backend.IdnHost,
    AllowInsecureHttp: true);
var progress = new ConsoleProgress();
using var installer = new LegacyReleaseInstaller(options, launcherRoot, gameDirectory, platform);
// The remote state is read first, then the install or update runs, then the config is applied,
// because the config goes into a game folder that the install may have just created.
var target = await installer.GetRemoteStateAsync(CancellationToken.None);
await installer.InstallOrUpdateAsync(target, progress, CancellationToken.None);
await installer.ApplyLaunchConfigAsync(progress, CancellationToken.None);

// A profile with no launch script starts the game directly; otherwise the Unix launcher runs the
// script.
IGameLauncher launcher = platform.LaunchScript is null
    ? new LegacyGameLauncher(installer.GameDirectory)
    : new LegacyUnixGameLauncher(installer.GameDirectory, platform.LaunchScript);
await launcher.LaunchAsync(new GameLaunchRequest(server.ConnectAddress), CancellationToken.None);
Console.WriteLine($"Valheim est lancé et rejoint {server.ConnectAddress}.");
return 0;

/// <summary>
/// Prints each step of an operation as it is reported.
/// </summary>
internal sealed class ConsoleProgress : IProgress<OperationProgress>
{
    public void Report(OperationProgress value) => Console.WriteLine(value.ToDisplayText());
}
