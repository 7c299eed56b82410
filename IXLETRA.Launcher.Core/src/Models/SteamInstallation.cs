/*
 * Holds the root, library, game folder and executable paths of one Steam installation.
 */
using System.Diagnostics.CodeAnalysis;

namespace IXLETRA.Launcher.Core.Models;

public sealed record SteamInstallation(
    string SteamRoot,
    string LibraryRoot,
    string GameDirectory,
    string ExecutablePath);
