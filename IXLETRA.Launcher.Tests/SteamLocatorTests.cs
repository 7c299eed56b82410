/*
 * Tests that the Steam locator reads the library list, skips a library whose app manifest names a
 * folder without the game executable, and reports the install from the second library just once.
 */
using IXLETRA.Launcher.Core.Models;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class SteamLocatorTests
{
    [Fact]
    public async Task FindInstallationsAsync_FindsTheGameInASecondLibraryOnly()
    {
        var root = TestFiles.NewDirectory();
        var library = TestFiles.NewDirectory();
        // The first library's manifest names the folder "Empty", which exists but holds only a
        // text file, so it must not count as an install.
        TestFiles.Write(root, new Dictionary<string, string>
        {
            ["steamapps/libraryfolders.vdf"] = $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n",
            ["steamapps/appmanifest_892970.acf"] = "\"AppState\"\n{\n\t\"appid\"\t\t\"892970\"\n\t\"installdir\"\t\t\"Empty\"\n}\n",
            ["steamapps/common/Empty/readme.txt"] = "no game here"
        });
        TestFiles.Write(library, new Dictionary<string, string>
        {
            ["steamapps/appmanifest_892970.acf"] = "\"AppState\"\n{\n\t\"appid\"\t\t\"892970\"\n\t\"installdir\"\t\t\"Valheim\"\n}\n",
            ["steamapps/common/Valheim/valheim.x86_64"] = "game"
        });
        var game = Path.Combine(library, "steamapps", "common", "Valheim");

        // The root is passed twice, once with a trailing slash; a single result shows both
        // spellings are treated as one root.
        var found = await new SteamLocator([root, root + "/"], LegacyPlatformProfile.Linux).FindInstallationsAsync(CancellationToken.None);

        Assert.Equal(new SteamInstallation(root, library, game, Path.Combine(game, "valheim.x86_64")), Assert.Single(found));
    }
}
