/*
 * Runs LegacyReleaseInstaller against a local HTTP server that serves the game archive, the
 * modpack archive, their version text files and Config.zip under /legacy/. Each test gets a fresh
 * server and temporary root from the field initializers and the constructor, and Dispose stops the
 * server and deletes the root. Later calls to Serve replace a file, which is how a test publishes
 * a new release between two installs.
 */
using System.Text;
using IXLETRA.Launcher.Core.Security;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class LegacyReleaseInstallerTests : IDisposable
{
    private readonly LocalHttpServer _server = new();
    private readonly string _root = TestFiles.NewDirectory();
    /// <summary>
    /// This Progress has no handler, so reported steps are simply dropped.
    /// </summary>
    private readonly Progress<OperationProgress> _progress = new();

    public LegacyReleaseInstallerTests()
    {
        // The game archive holds a top-level Valheim folder, which is why the game ends up under
        // the root's Valheim folder.
        Serve("Valheim.zip", TestFiles.Zip(new Dictionary<string, string>
        {
            ["Valheim/"] = "",
            ["Valheim/valheim.exe"] = TestFiles.GameScript
        }));
        Serve("modpack.zip", TestFiles.Zip(TestFiles.WindowsModpack()));
        // The two version texts make up the release state that the installer compares and stores.
        Serve("valheim_datetime.txt", "2026-11-01"u8.ToArray());
        Serve("modpack_datetime.txt", "2026-12-01"u8.ToArray());
    }

    private void Serve(string name, byte[] body) => _server.Files["/legacy/" + name] = body;

    private LegacyReleaseInstaller NewInstaller(string? gameDirectory = null, LegacyPlatformProfile? platform = null) => new(
        new LegacyReleaseOptions(
            _server["legacy/Valheim.zip"],
            _server["legacy/modpack.zip"],
            _server["legacy/Config.zip"],
            _server["legacy/valheim_datetime.txt"],
            _server["legacy/modpack_datetime.txt"],
            "127.0.0.1",
            AllowInsecureHttp: true),
        _root,
        gameDirectory,
        platform);

    /// <summary>
    /// A fresh installer installs whatever is being served at that moment.
    /// </summary>
    private async Task<LegacyReleaseInstaller> InstallAsync()
    {
        var installer = NewInstaller();
        await installer.InstallOrUpdateAsync(await installer.GetRemoteStateAsync(CancellationToken.None), _progress, CancellationToken.None);
        return installer;
    }

    [Fact]
    public async Task InstallOrUpdateAsync_InstallsThenReplacesOnlyTheModpackAndKeepsThePlayerConfig()
    {
        using var installer = await InstallAsync();

        var game = Path.Combine(_root, "Valheim");
        Assert.True(File.Exists(Path.Combine(game, "valheim.exe")));
        // After an install, the state holds both version texts; it is written to
        // .ixletra/legacy-state.json, and the modpack text is also copied to the root.
        Assert.Equal(new LegacyReleaseState("2026-11-01", "2026-12-01"), installer.ReadLocalState());
        Assert.True(File.Exists(Path.Combine(_root, ".ixletra", "legacy-state.json")));
        Assert.Equal("2026-12-01", File.ReadAllText(Path.Combine(_root, "modpack_datetime.txt")));

        var playerConfig = Path.Combine(game, "BepInEx", "config", "shudnal.ExtraSlots.cfg");
        // The player has edited the config and added a save file, while the new modpack ships its
        // own default for the same config.
        TestFiles.Write(game, new Dictionary<string, string> { ["BepInEx/config/shudnal.ExtraSlots.cfg"] = "mine", ["valheim_Data/save"] = "kept" });
        var modpack = TestFiles.WindowsModpack("plugin v2");
        modpack["BepInEx/config/shudnal.ExtraSlots.cfg"] = "default";
        Serve("modpack.zip", TestFiles.Zip(modpack));
        Serve("modpack_datetime.txt", "2026-12-10"u8.ToArray());
        var target = await installer.GetRemoteStateAsync(CancellationToken.None);
        // A changed modpack text alone is enough to make the installed state out of date.
        Assert.False(installer.IsCurrent(target));

        await installer.InstallOrUpdateAsync(target, _progress, CancellationToken.None);

        Assert.True(installer.IsCurrent(target));
        Assert.Equal("plugin v2", File.ReadAllText(Path.Combine(game, "BepInEx", "plugins", "Ixletra.dll")));
        // The player's config and a file the modpack never shipped both survive the update.
        Assert.Equal("mine", File.ReadAllText(playerConfig));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(game, "valheim_Data", "save")));
        // There is exactly one game archive request across both installs, so an update that
        // changes only the modpack does not download the game again.
        Assert.Single(_server.Requests, request => request == "GET /legacy/Valheim.zip");
    }

    [Fact]
    public async Task InstallOrUpdateAsync_OnLinuxInstallsOnlyTheModpackBesideTheSteamGame()
    {
        // This builds a Steam-style game folder and passes it in explicitly, as the Linux profile
        // installs no game archive.
        var game = Path.Combine(_root, "steamapps", "common", "Valheim");
        TestFiles.Write(game, new Dictionary<string, string> { ["valheim.x86_64"] = "game" });
        Serve("modpack.zip", TestFiles.Zip(TestFiles.LinuxModpack()));
        using var installer = NewInstaller(game, LegacyPlatformProfile.Linux);
        var target = await installer.GetRemoteStateAsync(CancellationToken.None);

        await installer.InstallOrUpdateAsync(target, _progress, CancellationToken.None);

        Assert.True(installer.IsCurrent(target));
        // The game executable is left as it was, and the game archive is never requested.
        Assert.Equal("game", File.ReadAllText(Path.Combine(game, "valheim.x86_64")));
        Assert.DoesNotContain(_server.Requests, request => request.Contains("Valheim.zip"));
    }

    [Fact]
    public async Task InstallOrUpdateAsync_RefusesAModpackEntryOutsideTheGameAndKeepsTheInstall()
    {
        using var installer = await InstallAsync();
        var before = installer.ReadLocalState();
        var modpack = TestFiles.WindowsModpack("plugin v2");
        // A parent-segment entry in the new modpack must stop the whole update.
        modpack["../escaped.txt"] = "escaped";
        Serve("modpack.zip", TestFiles.Zip(modpack));
        Serve("modpack_datetime.txt", "2026-12-10"u8.ToArray());

        // The refusal surfaces as ManifestValidationException from the archive path check.
        await Assert.ThrowsAsync<ManifestValidationException>(async () =>
            await installer.InstallOrUpdateAsync(await installer.GetRemoteStateAsync(CancellationToken.None), _progress, CancellationToken.None));

        // Nothing of the refused release lands: the state, the installed plugin and the folder
        // outside the game are all unchanged.
        Assert.Equal(before, installer.ReadLocalState());
        Assert.True(installer.IsModpackInstalled);
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(_root, "Valheim", "BepInEx", "plugins", "Ixletra.dll")));
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }

    [Fact]
    public async Task ApplyLaunchConfigAsync_MergesConfigZipAndKeepsTheProtectedPlayerConfig()
    {
        using var installer = await InstallAsync();
        var bepInEx = Path.Combine(_root, "Valheim", "BepInEx");
        // The player has customized a protected config and also holds an old copy of a config the
        // server manages.
        TestFiles.Write(bepInEx, new Dictionary<string, string> { ["config/Azumatt.MinimalUI.cfg"] = "mine", ["config/server.cfg"] = "old" });
        Serve("Config.zip", TestFiles.Zip(new Dictionary<string, string>
        {
            ["config/"] = "",
            ["config/server.cfg"] = "new",
            ["config/Azumatt.MinimalUI.cfg"] = "default",
            ["config/shudnal.ExtraSlots.cfg"] = "default"
        }));

        await installer.ApplyLaunchConfigAsync(_progress, CancellationToken.None);

        // The server config is overwritten, the player's MinimalUI copy is kept, and the
        // ExtraSlots config, with no player copy on disk here, gets the archive's default.
        Assert.Equal("new", File.ReadAllText(Path.Combine(bepInEx, "config", "server.cfg")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(bepInEx, "config", "Azumatt.MinimalUI.cfg")));
        Assert.Equal("default", File.ReadAllText(Path.Combine(bepInEx, "config", "shudnal.ExtraSlots.cfg")));
    }

    public void Dispose()
    {
        _server.Dispose();
        // The root is deleted with everything in it, including the installed game and state.
        Directory.Delete(_root, recursive: true);
    }
}
