/*
 * Talks to the launcher backend over HTTP, using one injected HttpClient for every call. It builds
 * a bootstrap query from the request, reads the JSON reply, and downloads manifest and signature
 * bytes from the URIs it is given. The bootstrap path is relative, so the client needs a base
 * address.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IXLETRA.Launcher.Core.Abstractions;
using IXLETRA.Launcher.Core.Models;

namespace IXLETRA.Launcher.Infrastructure;

public sealed class BackendClient : IBackendClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public BackendClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<BootstrapResponse> GetBootstrapAsync(BootstrapRequest request, CancellationToken cancellationToken)
    {
        var query = new Dictionary<string, string?>
        {
            ["os"] = request.Os,
            ["arch"] = request.Arch,
            ["mode"] = request.Mode,
            ["channel"] = request.Channel,
            ["launcherVersion"] = request.LauncherVersion,
            ["installId"] = request.InstallId?.ToString()
        };

        // Null values are dropped, so a request without InstallId sends no installId key at all.
        var queryString = string.Join(
            '&',
            query
                .Where(pair => pair.Value is not null)
                .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value!)}"));

        var result = await _httpClient.GetFromJsonAsync<BootstrapResponse>(
            $"/api/v1/bootstrap?{queryString}",
            JsonOptions,
            cancellationToken);

        // A JSON body of null deserializes to null and is reported here as a failed request.
        return result ?? throw new HttpRequestException("Le backend a retourné une réponse bootstrap vide.");
    }

    public Task<byte[]> DownloadManifestBytesAsync(Uri manifestUri, CancellationToken cancellationToken)
        => _httpClient.GetByteArrayAsync(manifestUri, cancellationToken);

    public Task<byte[]> DownloadSignatureAsync(Uri signatureUri, CancellationToken cancellationToken)
        => _httpClient.GetByteArrayAsync(signatureUri, cancellationToken);
}
