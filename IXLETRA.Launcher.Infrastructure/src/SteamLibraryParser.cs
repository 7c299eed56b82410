/*
 * Reads Steam metadata files with regular expressions: ReadLibraries collects library folder paths
 * from libraryfolders.vdf, and ReadInstallDirectory pulls the installdir value from an app
 * manifest.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace IXLETRA.Launcher.Infrastructure;

public static partial class SteamLibraryParser
{
    public static IReadOnlyList<string> ReadLibraries(string steamRoot)
    {
        // Paths compare case-insensitively on Windows and exactly elsewhere, so duplicates
        // collapse under each platform's rules.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        // The root is always part of the result, even when libraryfolders.vdf is missing.
        var libraries = new HashSet<string>(comparer) { steamRoot };
        var file = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(file))
        {
            return libraries.ToArray();
        }

        foreach (Match match in LibraryPath().Matches(File.ReadAllText(file)))
        {
            // Every quoted "path" value is added with doubled backslashes unescaped, so D:\\Games
            // becomes D:\Games.
            libraries.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
        }

        return libraries.ToArray();
    }

    public static string? ReadInstallDirectory(string manifestPath)
    {
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        // Only the first installdir match is used; a missing file or no match gives null.
        var match = InstallDirectory().Match(File.ReadAllText(manifestPath));
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex(@"""path""\s+""([^""]+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPath();

    [GeneratedRegex(@"""installdir""\s+""([^""]+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex InstallDirectory();
}
