/*
 * Checks that path normalization and the legacy archive policy refuse names that would leave the
 * root, and that progress text shows a speed only when one is given.
 */
using System.Globalization;
using IXLETRA.Launcher.Core.Security;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class ArchivePathAndProgressTests
{
    [Fact]
    public void ManifestPathAndArchivePolicy_RefuseNamesThatLeaveTheRoot()
    {
        var root = TestFiles.NewDirectory();
        // The backslash in the input is normalized, and the result is joined with the platform's
        // own separator.
        Assert.Equal(Path.Combine(root, "BepInEx", "config"), ManifestPath.ResolveUnderRoot(root, "BepInEx\\config"));
        Assert.Equal("BepInEx/plugins", LegacyArchivePolicy.Validate("BepInEx/plugins/", isDirectory: true, LegacyArchiveKind.Modpack));
        // Each name is refused by both checks: a parent segment, a rooted path, a colon and an
        // empty segment. The archive error names the archive kind.
        foreach (var name in new[] { "../x", "/x", "C:x", "a//b" })
        {
            Assert.Throws<ManifestValidationException>(() => ManifestPath.ResolveUnderRoot(root, name));
            var refused = Assert.Throws<ManifestValidationException>(() => LegacyArchivePolicy.Validate(name, isDirectory: false, LegacyArchiveKind.ModpackConfig));
            Assert.Contains(nameof(LegacyArchiveKind.ModpackConfig), refused.Message);
        }
    }

    [Fact]
    public void OperationProgress_ShowsTheSpeedOnlyWhenKnown()
    {
        // The invariant culture fixes the decimal point. Here 42.6 is shown rounded to 43%, and
        // 1536 bytes per second is shown as 1.5 Kio/s.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("Téléchargement du modpack - 43% - 1.5 Kio/s", new OperationProgress("Téléchargement du modpack", 42.6, 1536).ToDisplayText());
        Assert.Equal("Extraction du modpack - 100%", new OperationProgress("Extraction du modpack", 100).ToDisplayText());
    }
}
