/*
 * Starts the Linux game build: it makes sure a native Steam process exists, looks for a Steam
 * Linux Runtime entry point across the Steam library folders, then builds a ProcessStartInfo that
 * runs the launch script either directly or inside that runtime. LaunchAsync chains these steps in
 * a fixed order: Steam check, runtime search, start-info construction, start. CreateStartInfo and
 * FindSteamLinuxRuntimeEntryPoint are static and keep no state, so they can be called on their
 * own.
 */
using System.Diagnostics;
using System.IO;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Security;

namespace IXLETRA.Launcher.Infrastructure;

public sealed class LegacyUnixGameLauncher(string gameDirectory, string launchScript) : IGameLauncher
{
    public async Task LaunchAsync(GameLaunchRequest request, CancellationToken cancellationToken)
    {
        // Checked first so that a cancelled request never starts Steam.
        cancellationToken.ThrowIfCancellationRequested();
        await EnsureSteamIsRunningAsync(cancellationToken);
        var runtimeEntryPoint = FindSteamLinuxRuntimeEntryPoint();
        // The process handle is disposed as soon as the start succeeds, so the launcher never
        // waits for the game to exit.
        using var process = Process.Start(CreateStartInfo(
            gameDirectory,
            launchScript,
            request,
            runtimeEntryPoint));

        if (process is null)
        {
            throw new InvalidOperationException("Valheim n’a pas pu démarrer.");
        }
    }

    public static ProcessStartInfo CreateStartInfo(
        string gameDirectory,
        string launchScript,
        GameLaunchRequest request,
        string? steamRuntimeEntryPoint = null)
    {
        LegacyBepInExValidator.EnsureValid(gameDirectory, LegacyPlatformProfile.Linux);
        // Validation and the executable check run before any process is created, so a missing
        // install throws FileNotFoundException and nothing starts.
        var executable = Path.Combine(gameDirectory, LegacyPlatformProfile.Linux.GameExecutable);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("Valheim Linux n’est pas installé.", executable);
        }

        var script = Path.Combine(gameDirectory, launchScript);
        // The runtime is used only when a non-blank path is given and that file exists at call
        // time; otherwise the script itself becomes the program and the game flags are its only
        // arguments.
        var useSteamRuntime = !string.IsNullOrWhiteSpace(steamRuntimeEntryPoint)
            && File.Exists(steamRuntimeEntryPoint);
        var startInfo = new ProcessStartInfo(useSteamRuntime ? steamRuntimeEntryPoint! : script)
        {
            WorkingDirectory = gameDirectory,
            UseShellExecute = false
        };
        if (useSteamRuntime)
        {
            // The runtime path needs this argument order: the verb, the "--" separator, the
            // script, the game executable, then the flags added below. For example, with Vulkan
            // and an endpoint the list is --verb=waitforexitandrun -- <dir>/<script> <dir>/<exe>
            // -force-vulkan +connect <endpoint>.
            startInfo.ArgumentList.Add("--verb=waitforexitandrun");
            startInfo.ArgumentList.Add("--");
            startInfo.ArgumentList.Add(script);
            startInfo.ArgumentList.Add(executable);
            // The same id goes into all three variables, and only on the runtime path.
            startInfo.Environment["SteamAppId"] = "892970";
            startInfo.Environment["SteamGameId"] = "892970";
            startInfo.Environment["STEAM_COMPAT_APP_ID"] = "892970";
        }

        if (request.UseVulkan)
        {
            startInfo.ArgumentList.Add("-force-vulkan");
        }

        if (request.EnableConsole)
        {
            startInfo.ArgumentList.Add("-console");
        }

        // When Normalize yields null, no +connect pair is added and the game starts without a
        // server target.
        var endpoint = ServerEndpoint.Normalize(request.ConnectAddress);
        if (endpoint is not null)
        {
            startInfo.ArgumentList.Add("+connect");
            startInfo.ArgumentList.Add(endpoint);
        }

        return startInfo;
    }

    public static string? FindSteamLinuxRuntimeEntryPoint(IEnumerable<string>? steamRoots = null)
    {
        // A null argument falls back to the default roots; an empty sequence searches nothing and
        // returns null.
        steamRoots ??= DefaultSteamRoots();

        // Missing roots are dropped, and the rest are made absolute and deduplicated by exact
        // text, so a root listed twice is read once.
        foreach (var root in steamRoots.Where(Directory.Exists).Select(Path.GetFullPath)
                     .Distinct(StringComparer.Ordinal))
        {
            // ReadLibraries includes the root itself, so a runtime in the main library is found;
            // the first existing candidate returns immediately.
            foreach (var library in SteamLibraryParser.ReadLibraries(root))
            {
                var candidate = Path.Combine(
                    library,
                    "steamapps",
                    "common",
                    "SteamLinuxRuntime_soldier",
                    "_v2-entry-point");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The usual Linux Steam roots, also searched by SteamLocator.
    /// </summary>
    internal static string[] DefaultSteamRoots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An unset or blank XDG_DATA_HOME falls back to ~/.local/share.
        if (string.IsNullOrWhiteSpace(dataHome))
        {
            dataHome = Path.Combine(home, ".local", "share");
        }

        // This order sets the search priority in FindSteamLinuxRuntimeEntryPoint, because the
        // first hit wins.
        return
        [
            Path.Combine(dataHome, "Steam"),
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".steam", "root")
        ];
    }

    private static async Task EnsureSteamIsRunningAsync(CancellationToken cancellationToken)
    {
        // Any process named "steam" counts as a running client.
        if (Process.GetProcessesByName("steam").Length > 0)
        {
            return;
        }

        try
        {
            // The client is started through PATH without a shell, and its handle is disposed at
            // once because only the process name is polled afterwards.
            Process.Start(new ProcessStartInfo("steam", "-silent")
            {
                UseShellExecute = false
            })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // A Win32Exception here means the "steam" executable could not be started.
            throw new InvalidOperationException(
                "Steam Linux natif est introuvable dans le PATH.",
                exception);
        }

        // Polls 30 times at 500 ms, so it waits about 15 seconds at most; cancellation throws from
        // the delay instead of reaching the final throw.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            await Task.Delay(500, cancellationToken);
            if (Process.GetProcessesByName("steam").Length > 0)
            {
                return;
            }
        }

        throw new InvalidOperationException("Steam n’a pas démarré. Lancez Steam puis réessayez.");
    }
}
