/*
 * Starts valheim.exe from the given folder with the BepInEx loader switched on. CreateStartInfo
 * checks that the EXE exists and that the BepInEx set-up passes the Windows profile checks, then
 * sets the doorstop environment and the optional console and connect arguments. LaunchAsync starts
 * the process, releases its handle and returns a completed task without waiting for the game.
 */
using System.Diagnostics;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Security;

namespace IXLETRA.Launcher.Infrastructure;

public sealed class LegacyGameLauncher(string gameDirectory) : IGameLauncher
{
    public Task LaunchAsync(GameLaunchRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var info = CreateStartInfo(gameDirectory, request);
        // The using only releases this process handle; the game keeps running.
        using var process = Process.Start(info);
        if (process is null)
        {
            throw new InvalidOperationException("Valheim n’a pas pu démarrer.");
        }
        return Task.CompletedTask;
    }

    public static ProcessStartInfo CreateStartInfo(string gameDirectory, GameLaunchRequest request)
    {
        var executable = Path.Combine(gameDirectory, "valheim.exe");
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("Valheim n'est pas installé.", executable);
        }
        LegacyBepInExValidator.EnsureValid(gameDirectory, LegacyPlatformProfile.Windows);
        var info = new ProcessStartInfo(executable)
        {
            WorkingDirectory = gameDirectory,
            UseShellExecute = false
        };
        // Dropping an inherited DOORSTOP_DISABLE and forcing DOORSTOP_ENABLED=1 keeps the
        // launcher's own environment from turning the loader off.
        info.Environment.Remove("DOORSTOP_DISABLE");
        info.Environment["DOORSTOP_ENABLED"] = "1";
        if (request.EnableConsole)
        {
            info.ArgumentList.Add("-console");
        }

        // A null result from Normalize skips connecting; otherwise "+connect" and the address are
        // added as two separate arguments.
        var connectAddress = ServerEndpoint.Normalize(request.ConnectAddress);
        if (connectAddress is not null)
        {
            info.ArgumentList.Add("+connect");
            info.ArgumentList.Add(connectAddress);
        }
        return info;
    }
}
