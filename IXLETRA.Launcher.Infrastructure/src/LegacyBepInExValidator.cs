/*
 * Checks whether a game folder has a usable BepInEx set-up before launch. It requires a BepInEx
 * folder, every required modpack file present and non-empty, and at least one non-empty plugin DLL
 * anywhere under BepInEx/plugins. It then checks the loader configuration for the platform: with
 * no launch script it parses doorstop_config.ini, and otherwise it matches the named shell script
 * against regexes. IsValid reports read problems as false, and EnsureValid turns false into
 * InvalidDataException.
 */
using System.Text.RegularExpressions;

namespace IXLETRA.Launcher.Infrastructure;

public static class LegacyBepInExValidator
{
    /// <summary>
    /// This is 256 KiB, or 262,144 bytes; an empty script or one larger than this is rejected
    /// without being read.
    /// </summary>
    private const int MaximumLaunchScriptBytes = 256 * 1024;

    public static bool IsValid(string root, LegacyPlatformProfile platform)
    {
        if (!Directory.Exists(Path.Combine(root, "BepInEx")) ||
            platform.RequiredModpackFiles.Any(path => !IsNonEmptyFile(Path.Combine(root, path))) ||
            !HasPlugin(root))
        {
            return false;
        }
        return platform.LaunchScript is null
            ? IsValidWindowsDoorstop(Path.Combine(root, "doorstop_config.ini"))
            : IsValidLinuxLaunchScript(Path.Combine(root, platform.LaunchScript));
    }

    public static void EnsureValid(string root, LegacyPlatformProfile platform)
    {
        if (!IsValid(root, platform))
        {
            throw new InvalidDataException("Le bootstrap BepInEx ou les plugins du modpack sont incomplets ou désactivés.");
        }
    }

    private static bool HasPlugin(string root)
    {
        var pluginRoot = Path.Combine(root, "BepInEx", "plugins");
        return Directory.Exists(pluginRoot) &&
            Directory.EnumerateFiles(pluginRoot, "*.dll", SearchOption.AllDirectories)
                .Any(IsNonEmptyFile);
    }

    /// <summary>
    /// Lines are trimmed, and blank lines, "#" or ";" comments, and lines without "=" are skipped
    /// before each is split at its first "=". For example, "target_assembly =
    /// BepInEx\core\BepInEx.Preloader.dll" passes once backslashes become slashes. "enabled" must
    /// parse as a bool and be true. A duplicate key makes ToDictionary throw ArgumentException, and
    /// a missing file throws an IOException; both give false.
    /// </summary>
    private static bool IsValidWindowsDoorstop(string path)
    {
        try
        {
            var values = File.ReadLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && line[0] is not '#' and not ';' && line.Contains('='))
                .Select(line => line.Split('=', 2))
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);
            return values.TryGetValue("enabled", out var enabled) &&
                bool.TryParse(enabled, out var isEnabled) &&
                isEnabled &&
                values.TryGetValue("target_assembly", out var target) &&
                string.Equals(
                    target.Replace('\\', '/'),
                    "BepInEx/core/BepInEx.Preloader.dll",
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The script needs all four: doorstop enabled, the preloader target, the native library in
    /// LD_PRELOAD, and an exec line. Each of the first three passes either as a direct assignment
    /// or as a variable plus an export that references it.
    /// </summary>
    private static bool IsValidLinuxLaunchScript(string path)
    {
        try
        {
            var size = new FileInfo(path).Length;
            if (size <= 0 || size > MaximumLaunchScriptBytes)
            {
                return false;
            }
            var content = File.ReadAllText(path);
            // For example, "export DOORSTOP_ENABLED=1" passes alone, as does "enabled="1""
            // together with "export DOORSTOP_ENABLE=$enabled".
            var doorstopEnabled =
                Regex.IsMatch(
                    content,
                    @"^\s*(?:export\s+)?DOORSTOP_ENABLE(?:D)?\s*=\s*['""]?(?:1|true|yes)\b",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) ||
                (Regex.IsMatch(
                        content,
                        @"^\s*enabled\s*=\s*['""]?(?:1|true|yes)\b",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) &&
                    Regex.IsMatch(
                        content,
                        @"^\s*export\s+DOORSTOP_ENABLE(?:D)?\s*=.*\$\{?enabled\}?",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant));
            // The path must end in BepInEx/core/BepInEx.Preloader.dll, with either slash style, in
            // a target variable or in target_assembly exported through one.
            var targetConfigured =
                Regex.IsMatch(
                    content,
                    @"^\s*(?:export\s+)?(?:DOORSTOP_TARGET_ASSEMBLY|DOORSTOP_INVOKE_DLL_PATH)\s*=.*BepInEx(?:/|\\)core(?:/|\\)BepInEx\.Preloader\.dll",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) ||
                (Regex.IsMatch(
                        content,
                        @"^\s*target_assembly\s*=.*BepInEx(?:/|\\)core(?:/|\\)BepInEx\.Preloader\.dll",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) &&
                    Regex.IsMatch(
                        content,
                        @"^\s*export\s+(?:DOORSTOP_TARGET_ASSEMBLY|DOORSTOP_INVOKE_DLL_PATH)\s*=.*\$\{?target_assembly\}?",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant));
            // The indirect form needs doorstop_directory naming doorstop_libs, doorstop_name
            // naming libdoorstop, and an LD_PRELOAD export that uses doorstop_name.
            var nativeLibraryConfigured =
                Regex.IsMatch(
                    content,
                    @"^\s*(?:export\s+)?LD_PRELOAD\s*=.*(?:doorstop_libs|libdoorstop_x64\.so)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) ||
                (Regex.IsMatch(
                        content,
                        @"^\s*doorstop_directory\s*=.*doorstop_libs",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) &&
                    Regex.IsMatch(
                        content,
                        @"^\s*doorstop_name\s*=.*libdoorstop",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant) &&
                    Regex.IsMatch(
                        content,
                        @"^\s*export\s+LD_PRELOAD\s*=.*\$\{?doorstop_name\}?",
                        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant));
            return doorstopEnabled && targetConfigured && nativeLibraryConfigured &&
                Regex.IsMatch(
                    content,
                    @"^\s*exec\s+",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing or zero-length file counts as absent.
    /// </summary>
    private static bool IsNonEmptyFile(string path) =>
        File.Exists(path) && new FileInfo(path).Length > 0;
}
