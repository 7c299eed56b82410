/*
 * Copies a fixed list of player config files from a live game directory's BepInEx folder into a
 * staging directory, so that a new install or update does not replace them, and lets callers check
 * whether an archive entry path is one of those configs. A full install copies into its staging
 * directory unconditionally. A modpack update copies only when the staged modpack contains a
 * BepInEx folder. Both routes go through CopyIntoStaging, which skips files missing from the live
 * directory and overwrites staged copies.
 */
using System;
using System.IO;

namespace IXLETRA.Launcher.Infrastructure;

public static class LegacyPlayerConfigPreserver
{
    /// <summary>
    /// Entries are relative to BepInEx and use forward slashes; IsProtectedConfigEntry matches them
    /// case-insensitively after turning backslashes into slashes.
    /// </summary>
    private static readonly string[] ConfigArchivePaths = ["config/shudnal.ExtraSlots.cfg", "config/Azumatt.MinimalUI.cfg"];

    public static void PreserveForFullInstall(string liveGameDirectory, string stagedGameDirectory)
        => CopyIntoStaging(liveGameDirectory, stagedGameDirectory);

    public static void PreserveForModpackUpdate(string liveGameDirectory, string stagedModpackDirectory)
    {
        if (Directory.Exists(Path.Combine(stagedModpackDirectory, "BepInEx")))
        {
            CopyIntoStaging(liveGameDirectory, stagedModpackDirectory);
        }
    }

    public static bool IsProtectedConfigEntry(string relativePath)
    {
        string normalized = relativePath.Replace('\\', '/');
        return Array.Exists(ConfigArchivePaths,
            protectedPath => protectedPath.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static void CopyIntoStaging(string liveGameDirectory, string stagedDirectory)
    {
        foreach (string relativePath in ConfigArchivePaths)
        {
            string relativeFile = Path.Combine("BepInEx", relativePath.Replace('/', Path.DirectorySeparatorChar));
            string sourcePath = Path.Combine(liveGameDirectory, relativeFile);
            if (!File.Exists(sourcePath)) continue;
            string destinationPath = Path.Combine(stagedDirectory, relativeFile);
            // Staging may lack the config folder, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }
    }
}
