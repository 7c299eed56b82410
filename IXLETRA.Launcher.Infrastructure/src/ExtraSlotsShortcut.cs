/*
 * Holds a config value and optional display text for a shortcut.
 */
namespace IXLETRA.Launcher.Infrastructure;

public sealed record ExtraSlotsShortcut(string ConfigValue, string? DisplayText);
