/*
 * Runs BackendClient against a local HTTP server to check the query string it builds for the
 * bootstrap call, how it reads the bootstrap response, and that it refuses a JSON null body.
 */
using System.Text;
using IXLETRA.Launcher.Core.Models;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class BackendClientTests
{
    [Fact]
    public async Task GetBootstrapAsync_SendsTheKnownPairsAndParsesTheResponse()
    {
        using var server = new LocalHttpServer();
        // The server's indexer gives absolute URLs, which the bootstrap JSON embeds as the
        // manifest and signature links.
        server.Files["/api/v1/bootstrap"] = Encoding.UTF8.GetBytes(
            TestFiles.BootstrapJson(server["manifests/pack.json"], server["manifests/pack.sig"]));
        // The base address has a path of its own, yet the expected request path is
        // /api/v1/bootstrap, so the client's path does not build on it.
        using var http = new HttpClient { BaseAddress = server["base/"] };

        var bootstrap = await new BackendClient(http).GetBootstrapAsync(
            new BootstrapRequest("linux", "x64", "legacy", null, "1.0.0", null), CancellationToken.None);

        // Channel and InstallId are null, so their pairs are left out; the pairs that remain
        // follow the record's order.
        Assert.Equal("GET /api/v1/bootstrap?os=linux&arch=x64&mode=legacy&launcherVersion=1.0.0", Assert.Single(server.Requests));
        Assert.Equal("IXLETRA", bootstrap.Server.DisplayName);
        Assert.Equal(3, bootstrap.Server.OnlinePlayers);
        Assert.Equal(server["manifests/pack.sig"], bootstrap.Modpack!.SignatureUrl);
        Assert.Equal("Bienvenue", Assert.Single(bootstrap.Announcements).Title);
        Assert.Null(bootstrap.Presentation);
    }

    [Fact]
    public async Task GetBootstrapAsync_RefusesANullBody()
    {
        using var server = new LocalHttpServer();
        // A body of JSON null must fail as an HttpRequestException instead of yielding a null
        // bootstrap.
        server.Files["/api/v1/bootstrap"] = "null"u8.ToArray();
        using var http = new HttpClient { BaseAddress = server.BaseAddress };

        await Assert.ThrowsAsync<HttpRequestException>(() => new BackendClient(http).GetBootstrapAsync(
            new BootstrapRequest(null, null, null, null, null, null), CancellationToken.None));
    }
}
