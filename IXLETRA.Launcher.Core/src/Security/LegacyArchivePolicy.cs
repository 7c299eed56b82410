namespace IXLETRA.Launcher.Core.Security;

/// <summary>
/// Checks the name of each entry of a legacy ZIP archive before anything is extracted.
/// </summary>
public static class LegacyArchivePolicy
{
    public static string Validate(string entryName, bool isDirectory, LegacyArchiveKind kind)
    {
        var name = isDirectory && entryName.Length > 0 ? entryName[..^1] : entryName;
        try
        {
            return ManifestPath.Normalize(name);
        }
        catch (ManifestValidationException failure)
        {
            throw new ManifestValidationException($"L'archive {kind} contient une entrée refusée : {failure.Message}");
        }
    }
}
