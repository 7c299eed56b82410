using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Security;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class GameLauncherTests
{
    [Fact]
    public async Task LegacyGameLauncher_StartsTheGameJoinedToTheServer()
    {
        var game = TestFiles.NewDirectory();
        TestFiles.Write(game, TestFiles.WindowsModpack());
        TestFiles.WriteGame(Path.Combine(game, "valheim.exe"));

        await new LegacyGameLauncher(game).LaunchAsync(new GameLaunchRequest(" 127.0.0.1:02456 "), CancellationToken.None);

        var arguments = Path.Combine(game, "args.txt");
        // The game runs as its own process, so the test polls up to 100 times at 100 ms, about ten
        // seconds in all, for the arguments file to appear.
        for (var attempt = 0; attempt < 100 && !File.Exists(arguments); attempt++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(["-console", "+connect", "127.0.0.1:2456"], File.ReadAllLines(arguments));

        // Once a required modpack file is gone, building the start info fails with
        // InvalidDataException instead of launching an unmodded game.
        File.Delete(Path.Combine(game, "BepInEx", "plugins", "Ixletra.dll"));
        Assert.Throws<InvalidDataException>(() => LegacyGameLauncher.CreateStartInfo(game, new GameLaunchRequest("127.0.0.1:2456")));
    }

    [Fact]
    public void LegacyUnixGameLauncher_PassesTheGameToTheSteamLinuxRuntimeInOrder()
    {
        var game = TestFiles.NewDirectory();
        TestFiles.Write(game, TestFiles.LinuxModpack());
        TestFiles.Write(game, new Dictionary<string, string> { ["valheim.x86_64"] = "game", ["runtime/_v2-entry-point"] = "runtime" });
        var script = Path.Combine(game, "start_game_bepinex.sh");

        var info = LegacyUnixGameLauncher.CreateStartInfo(
            game, "start_game_bepinex.sh", new GameLaunchRequest("ixletra.example:2456", UseVulkan: true), Path.Combine(game, "runtime", "_v2-entry-point"));

        Assert.Equal(Path.Combine(game, "runtime", "_v2-entry-point"), info.FileName);
        // The runtime gets its verb, then "--", then the script and the game executable. UseVulkan
        // adds -force-vulkan before -console and +connect.
        Assert.Equal(
            ["--verb=waitforexitandrun", "--", script, Path.Combine(game, "valheim.x86_64"), "-force-vulkan", "-console", "+connect", "ixletra.example:2456"],
            info.ArgumentList);
        Assert.Equal("892970", info.Environment["SteamAppId"]);
    }

    [Fact]
    public void ServerEndpoint_RefusesAnAddressWithoutAValidPort()
    {
        Assert.Null(ServerEndpoint.Normalize(" "));
        // A bracketed IPv6 host is accepted. "host" has no colon and so no port, 70000 is out of
        // range, and "::1" without brackets is refused.
        Assert.Equal("[::1]:2456", ServerEndpoint.Normalize("[::1]:2456"));
        Assert.Throws<ArgumentException>(() => ServerEndpoint.Normalize("host"));
        Assert.Throws<ArgumentException>(() => ServerEndpoint.Normalize("host:70000"));
        Assert.Throws<ArgumentException>(() => ServerEndpoint.Normalize("::1:2456"));
    }
}
