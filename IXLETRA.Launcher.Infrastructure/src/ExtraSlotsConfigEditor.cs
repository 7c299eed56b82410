/*
 * Reads and edits the shortcut values in the [Hotkeys] section of a mod configuration file. Read
 * finds the section with a regex and returns, for each of the six allowed settings, the required
 * shortcut and the optional "<setting> Text" value. Update checks its inputs and rewrites only the
 * section's text. It keeps each key's prefix, meaning its indentation, key and spacing around "=".
 * It then writes the whole file to a temporary file and moves it over the original, keeping a
 * UTF-8 BOM if there was one.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IXLETRA.Launcher.Infrastructure;

public static partial class ExtraSlotsConfigEditor
{
    /// <summary>
    /// Only these six keys are read, and only they may be updated; Update compares against them
    /// case-insensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedSettings =
    [
        "Quickslot 1",
        "Quickslot 2",
        "Quickslot 3",
        "Food 1",
        "Food 2",
        "Food 3"
    ];

    /// <summary>
    /// Throws InvalidDataException when the section or any of the six base keys is missing, while a
    /// missing "&lt;setting&gt; Text" key only gives null display text.
    /// </summary>
    public static IReadOnlyDictionary<string, ExtraSlotsShortcut> Read(string path)
    {
        var hotkeys = GetHotkeysSection(File.ReadAllText(path));
        // The result is keyed case-insensitively, so a lookup of "food 1" finds "Food 1".
        return AllowedSettings.ToDictionary(
            setting => setting,
            setting =>
            {
                var shortcut = ReadValue(hotkeys, setting);
                return new ExtraSlotsShortcut(shortcut, TryReadValue(hotkeys, setting + " Text"));
            },
            StringComparer.OrdinalIgnoreCase);
    }

    public static void Update(string path, string setting, string shortcut, string displayText)
    {
        if (!AllowedSettings.Contains(setting, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Le raccourci '{setting}' n'est pas modifiable.", nameof(setting));
        }
        // Both values must be 1 to 100 characters with no control characters, so neither can carry
        // a CR or LF that would spill into another line of the file.
        if (string.IsNullOrWhiteSpace(shortcut) ||
            shortcut.Length > 100 ||
            shortcut.Any(char.IsControl))
        {
            throw new ArgumentException("Le raccourci est invalide.", nameof(shortcut));
        }
        if (string.IsNullOrWhiteSpace(displayText) ||
            displayText.Length > 100 ||
            displayText.Any(char.IsControl))
        {
            throw new ArgumentException("Le texte du raccourci est invalide.", nameof(displayText));
        }

        // The file is read as bytes so a leading UTF-8 byte order mark can be detected and written
        // back unchanged.
        var rawBytes = File.ReadAllBytes(path);
        var hasBom = rawBytes.AsSpan().StartsWith(Encoding.UTF8.Preamble);
        var text = Encoding.UTF8.GetString(rawBytes.AsSpan(hasBom ? Encoding.UTF8.Preamble.Length : 0));
        var hotkeys = GetHotkeysSection(text);
        // The base key must already exist, since ReplaceValue throws otherwise, whereas its "
        // Text" key is appended at the end of the section when absent.
        var updated = ReplaceValue(hotkeys, setting, shortcut);
        updated = ReplaceOrAppendValue(updated, setting + " Text", displayText);
        // The section is located by its exact text, so the first occurrence is replaced; the regex
        // match in GetHotkeysSection is also the first occurrence, so both point to the same span.
        var start = text.IndexOf(hotkeys, StringComparison.Ordinal);
        var replacement = string.Concat(
            text.AsSpan(0, start),
            updated,
            text.AsSpan(start + hotkeys.Length));
        // The temporary file sits beside the target with a GUID in its name; if writing or moving
        // fails, the finally block deletes it and the original is left as it was.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.ixletra-new";
        try
        {
            // new UTF8Encoding(hasBom) emits a BOM only when the original file started with one.
            File.WriteAllText(temporaryPath, replacement, new UTF8Encoding(hasBom));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// The match runs from the [Hotkeys] header line up to, but not including, the next "[...]"
    /// header line or the end of the text, because the lazy ".*?" under Singleline stops at the
    /// first such lookahead.
    /// </summary>
    private static string GetHotkeysSection(string text)
    {
        var match = HotkeysSectionRegex().Match(text);
        if (!match.Success)
        {
            throw new InvalidDataException("La section [Hotkeys] est absente de shudnal.ExtraSlots.cfg.");
        }
        return match.Value;
    }

    private static string ReadValue(string section, string setting)
    {
        var match = SettingRegex(setting).Match(section);
        if (!match.Success)
        {
            throw new InvalidDataException($"La clé '{setting}' est absente de shudnal.ExtraSlots.cfg.");
        }
        // The value group already stops before CR or LF; Trim also drops trailing blanks, so
        // "Quickslot 1 = Z  " reads as "Z".
        return match.Groups["value"].Value.Trim();
    }

    private static string? TryReadValue(string section, string setting)
    {
        var match = SettingRegex(setting).Match(section);
        return match.Success ? match.Groups["value"].Value.Trim() : null;
    }

    private static string ReplaceValue(string section, string setting, string value)
    {
        var pattern = SettingRegex(setting);
        if (!pattern.IsMatch(section))
        {
            throw new InvalidDataException($"La clé '{setting}' est absente de shudnal.ExtraSlots.cfg.");
        }
        // Only the first match is replaced and its prefix is kept, so "  Quickslot 1 =  Z" with
        // value "X" becomes "  Quickslot 1 =  X".
        return pattern.Replace(section, match => match.Groups["prefix"].Value + value, count: 1);
    }

    private static string ReplaceOrAppendValue(string section, string setting, string value)
    {
        var pattern = SettingRegex(setting);
        if (pattern.IsMatch(section))
        {
            return pattern.Replace(section, match => match.Groups["prefix"].Value + value, count: 1);
        }
        // The line break style follows the section: any CRLF in it selects CRLF. For example, a
        // section ending in "Food 1 = F" without a break gains "\r\nFood 1 Text = x\r\n".
        var newline = section.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return section + (section.EndsWith('\n') ? string.Empty : newline) + setting + " = " + value + newline;
    }

    private static Regex SettingRegex(string setting)
    {
        // The setting is escaped so spaces and other characters in names like "Quickslot 1" match
        // literally; Multiline anchors "^" to each line. Neither the blanks after "=" nor the value
        // cross the line's end, so an empty value never takes the next line or a CR.
        var prefixPattern = @"^(?<prefix>\s*" + Regex.Escape(setting) + @"\s*=[ \t]*)";
        const string ValuePattern = @"(?<value>[^\r\n]*)";
        return new(prefixPattern + ValuePattern, RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }

    [GeneratedRegex(@"(?ms)^\[Hotkeys\]\s*$.*?(?=^\[[^\]]+\]\s*$|\z)", RegexOptions.CultureInvariant)]
    private static partial Regex HotkeysSectionRegex();
}
