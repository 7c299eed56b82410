namespace IXLETRA.Launcher.Infrastructure;

/// <summary>
/// What differs between the Windows and Linux installs of the game and its modpack; LaunchScript is
/// null on Windows, where Doorstop is set up by doorstop_config.ini.
/// </summary>
public sealed record LegacyPlatformProfile(
    string GameExecutable,
    string? LaunchScript,
    IReadOnlyList<string> RequiredModpackFiles,
    bool InstallsGameArchive,
    IReadOnlyList<string> GameProcessNames)
{
    public static LegacyPlatformProfile Windows { get; } = new(
        "valheim.exe",
        null,
        ["winhttp.dll", "BepInEx/core/BepInEx.Preloader.dll"],
        InstallsGameArchive: true,
        ["valheim"]);

    /// <summary>
    /// Steam installs the Linux game itself, so only the modpack is installed there.
    /// </summary>
    public static LegacyPlatformProfile Linux { get; } = new(
        "valheim.x86_64",
        "start_game_bepinex.sh",
        ["BepInEx/core/BepInEx.Preloader.dll", "doorstop_libs/libdoorstop_x64.so"],
        InstallsGameArchive: false,
        ["valheim.x86_64"]);
}
