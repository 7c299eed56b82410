/*
 * Names the archive categories: the game itself and three modpack variants.
 */
namespace IXLETRA.Launcher.Core.Security;

public enum LegacyArchiveKind
{
    Game,
    Modpack,
    ModpackOverlay,
    ModpackConfig
}
