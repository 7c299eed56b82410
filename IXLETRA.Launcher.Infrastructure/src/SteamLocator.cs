/*
 * Lists installs of the game by walking each existing Steam root, reading its library folders
 * through SteamLibraryParser and, in each library, reading the game's app manifest to find its
 * install folder under steamapps/common. A folder is returned only if the platform's game
 * executable exists in it, and each folder is returned at most once. The work is done
 * synchronously, and the task is already complete when it is returned.
 */
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Models;

namespace IXLETRA.Launcher.Infrastructure;

/// <summary>
/// Finds the game in every Steam library of the given roots, or of the usual roots of this system
/// when none are given; a folder counts only when it holds the platform's game executable.
/// </summary>
public sealed class SteamLocator(IEnumerable<string>? steamRoots = null, LegacyPlatformProfile? platform = null) : ISteamLocator
{
    private const string AppManifestName = "appmanifest_892970.acf";
    /// <summary>
    /// The default roots are read when the locator is built, not on each search.
    /// </summary>
    private readonly IEnumerable<string> _steamRoots = steamRoots ?? (OperatingSystem.IsWindows()
        ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")]
        : LegacyUnixGameLauncher.DefaultSteamRoots());
    private readonly LegacyPlatformProfile _platform = platform
        ?? (OperatingSystem.IsWindows() ? LegacyPlatformProfile.Windows : LegacyPlatformProfile.Linux);

    public Task<IReadOnlyList<SteamInstallation>> FindInstallationsAsync(CancellationToken cancellationToken)
    {
        var installations = new List<SteamInstallation>();
        // Windows paths compare without case, so one folder reached through two spellings is
        // counted once; elsewhere case matters.
        var gameDirectories = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // Roots that do not exist are skipped, and roots that resolve to the same full path are
        // walked once.
        foreach (var root in _steamRoots.Where(Directory.Exists).Select(Path.GetFullPath).Distinct(StringComparer.Ordinal))
        {
            foreach (var library in SteamLibraryParser.ReadLibraries(root))
            {
                // Cancellation is checked for each library, and any installations found so far are
                // dropped with the exception.
                cancellationToken.ThrowIfCancellationRequested();
                var steamApps = Path.Combine(library, "steamapps");
                var installDirectory = SteamLibraryParser.ReadInstallDirectory(Path.Combine(steamApps, AppManifestName));
                // Null means no install folder could be read from this library's app manifest, so
                // the library is skipped.
                if (installDirectory is null)
                {
                    continue;
                }
                var gameDirectory = Path.GetFullPath(Path.Combine(steamApps, "common", installDirectory));
                var executable = Path.Combine(gameDirectory, _platform.GameExecutable);
                // Add returns false for a folder already seen, so a second library that points at
                // the same game adds nothing.
                if (File.Exists(executable) && gameDirectories.Add(gameDirectory))
                {
                    installations.Add(new SteamInstallation(root, library, gameDirectory, executable));
                }
            }
        }
        return Task.FromResult<IReadOnlyList<SteamInstallation>>(installations);
    }
}
