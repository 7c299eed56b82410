using System.Globalization;

namespace IXLETRA.Launcher.Core.Security;

/// <summary>
/// The "host:port" that the game joins with "+connect".
/// </summary>
public static class ServerEndpoint
{
    /// <summary>
    /// Null or blank means no server to join; any other value that is not a valid host and port
    /// throws, so a mistyped address fails the launch.
    /// </summary>
    public static string? Normalize(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }
        var value = address.Trim();
        var separator = value.LastIndexOf(':');
        var host = separator > 0 ? value[..separator] : string.Empty;
        var hostType = Uri.CheckHostName(host);
        var validHost = hostType is UriHostNameType.Dns or UriHostNameType.IPv4 ||
            (hostType == UriHostNameType.IPv6 && host.StartsWith('[') && host.EndsWith(']'));
        if (!validHost ||
            !int.TryParse(value[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
        {
            throw new ArgumentException($"L'adresse du serveur '{value}' est invalide : utilisez hôte:port.", nameof(address));
        }
        return host + ":" + port.ToString(CultureInfo.InvariantCulture);
    }
}
