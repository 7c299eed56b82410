namespace IXLETRA.Launcher.Core.Security;

/// <summary>
/// Raised when a manifest, its signature or a path it names is refused.
/// </summary>
public sealed class ManifestValidationException(string message) : Exception(message);
