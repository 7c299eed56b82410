/*
 * Turns a path named by a manifest or an archive into a forward-slash relative form, refusing
 * empty, rooted, colon-bearing, control-character, empty-segment and dot-segment paths.
 * ResolveUnderRoot joins that form to a root and checks again after full-path resolution that the
 * result stays beneath the root.
 */
namespace IXLETRA.Launcher.Core.Security;

/// <summary>
/// Relative paths named by a manifest or an archive; anything that could leave the install root is
/// refused.
/// </summary>
public static class ManifestPath
{
    public static string Normalize(string path)
    {
        var normalized = path.Replace('\\', '/');
        // Backslashes are already slashes here, so the segment check below also sees Windows-style
        // names. Any colon is refused, which also catches a drive-relative name like "C:x" on
        // systems where Path.IsPathRooted does not flag it.
        if (normalized.Length == 0 || Path.IsPathRooted(normalized) || normalized.Contains(':'))
        {
            throw new ManifestValidationException($"Le chemin '{path}' doit être relatif.");
        }
        // An empty segment catches "a//b" as well as a trailing slash, which is why
        // LegacyArchivePolicy strips the slash of a directory entry first.
        if (normalized.Any(char.IsControl) ||
            normalized.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            throw new ManifestValidationException($"Le chemin '{path}' est invalide.");
        }
        return normalized;
    }

    public static string ResolveUnderRoot(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, Normalize(relativePath)));
        var relative = Path.GetRelativePath(fullRoot, fullPath);
        // The path escapes only when the relative form is ".." or begins with "../". For example,
        // root /r with a path that resolves to /x gives "../x".
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new ManifestValidationException($"Le chemin '{relativePath}' sort du dossier de destination.");
        }
        return fullPath;
    }
}
