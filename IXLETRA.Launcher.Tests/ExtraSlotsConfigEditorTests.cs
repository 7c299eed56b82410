/*
 * Checks that ExtraSlotsConfigEditor reads and rewrites shortcut values only in the Hotkeys
 * section. It also checks that a write keeps the rest of the file byte for byte, including a BOM,
 * handles an empty Text value, and refuses unknown settings and values that contain line breaks.
 */
using System.Text;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class ExtraSlotsConfigEditorTests
{
    /// <summary>
    /// The same keys also appear in General and Other, so a read or write that strays outside
    /// Hotkeys would show up. The trailing blank line is part of the compared text.
    /// </summary>
    private const string Config = """
        [General]
        Quickslot 1 = Keep

        [Hotkeys]
        Quickslot 1 = Z
        Quickslot 1 Text = Z
        Quickslot 2 = X
        Quickslot 3 = C
        Food 1 = V
        Food 2 = B
        Food 3 = N

        [Other]
        Food 1 = Keep

        """;

    [Fact]
    public void ReadAndUpdate_ChangeOnlyTheHotkeysSection()
    {
        var path = Path.Combine(TestFiles.NewDirectory(), "shudnal.ExtraSlots.cfg");
        // The file is written with a UTF-8 BOM, so the test can check that the BOM survives an
        // update.
        File.WriteAllBytes(path, [.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes(Config)]);

        var before = ExtraSlotsConfigEditor.Read(path);
        Assert.Equal(new ExtraSlotsShortcut("Z", "Z"), before["Quickslot 1"]);
        // The lookup ignores case, so "food 1" finds "Food 1", and a shortcut with no Text line
        // reads its text as null.
        Assert.Equal(new ExtraSlotsShortcut("V", null), before["food 1"]);

        ExtraSlotsConfigEditor.Update(path, "Food 1", "LeftAlt + V", "Alt V");

        Assert.Equal(new ExtraSlotsShortcut("LeftAlt + V", "Alt V"), ExtraSlotsConfigEditor.Read(path)["Food 1"]);
        // The missing Text line is added at the end of Hotkeys, just before the next section
        // header and after the blank line. The "Food 1 = Keep" line under Other stays unchanged.
        var expected = Config
            .Replace("Food 1 = V", "Food 1 = LeftAlt + V")
            .Replace("[Other]", "Food 1 Text = Alt V\n[Other]");
        var bytes = File.ReadAllBytes(path);
        // The BOM is still there, and the rest of the file matches the original except for the two
        // edits.
        Assert.True(bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble));
        Assert.Equal(expected, Encoding.UTF8.GetString(bytes.AsSpan(Encoding.UTF8.Preamble.Length)));
    }

    [Fact]
    public void Update_AfterAnEmptyValue_KeepsTheNextLine()
    {
        var path = Path.Combine(TestFiles.NewDirectory(), "shudnal.ExtraSlots.cfg");
        // The Text value is empty, so an update must replace only that line and not take in the
        // line after it.
        File.WriteAllText(path, Config.Replace("Quickslot 1 Text = Z", "Quickslot 1 Text = "));

        Assert.Equal(new ExtraSlotsShortcut("Z", ""), ExtraSlotsConfigEditor.Read(path)["Quickslot 1"]);
        ExtraSlotsConfigEditor.Update(path, "Quickslot 1", "Y", "Y");

        Assert.Equal(Config.Replace("Quickslot 1 = Z\nQuickslot 1 Text = Z", "Quickslot 1 = Y\nQuickslot 1 Text = Y"), File.ReadAllText(path));
    }

    [Fact]
    public void Update_RefusesOtherSettingsAndControlCharacters()
    {
        var path = Path.Combine(TestFiles.NewDirectory(), "shudnal.ExtraSlots.cfg");
        File.WriteAllText(path, Config);

        // A setting the section does not hold is refused. So is a value with a newline, which
        // would otherwise write an extra line into the file.
        Assert.Throws<ArgumentException>(() => ExtraSlotsConfigEditor.Update(path, "Quickslot 4", "Z", "Z"));
        Assert.Throws<ArgumentException>(() => ExtraSlotsConfigEditor.Update(path, "Food 1", "V\nFood 2 = B", "V"));
        // Both refusals happen before anything is written, so the file is unchanged.
        Assert.Equal(Config, File.ReadAllText(path));
    }
}
