/*
 * Tests that the remote config reset overwrites a local plugin config only when the download is
 * over HTTPS and its content passes validation, and that a refused attempt leaves the old file in
 * place with nothing beside it.
 */
using System.Net;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class RemoteConfigResetterTests
{
    private const string ValidConfig = """
        ## Settings file was created by plugin MinimalUI
        ## Plugin GUID: Azumatt.MinimalUI
        [1 - General]
        [4 - Positions]
        Inventory Position = 10,10
        Health Bar Position = 20,20
        [4.5 - Scales]
        Inventory Scale = 1
        """;

    /// <summary>
    /// Answers every request with 200 and the same body, whatever the URL, so no network is used.
    /// </summary>
    private sealed class FileHandler(string content) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(content) });
    }

    private static async Task ResetAsync(string served, string url, string destination)
    {
        using var http = new HttpClient(new FileHandler(served));
        await RemoteConfigResetter.ReplaceMinimalUiAsync(http, new Uri(url), destination, new Progress<OperationProgress>(), CancellationToken.None);
    }

    [Fact]
    public async Task ReplaceMinimalUiAsync_ReplacesTheConfigOnlyWithAValidHttpsCopy()
    {
        var destination = Path.Combine(TestFiles.NewDirectory(), "config", "Azumatt.MinimalUI.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllText(destination, "mine");

        // A body holding only the first section header is refused as invalid data, and a plain
        // HTTP URL as an argument error even though its body is valid.
        await Assert.ThrowsAsync<InvalidDataException>(() => ResetAsync("[1 - General]", "https://configs.invalid/MinimalUI.cfg", destination));
        await Assert.ThrowsAsync<ArgumentException>(() => ResetAsync(ValidConfig, "http://configs.invalid/MinimalUI.cfg", destination));
        Assert.Equal("mine", File.ReadAllText(destination));
        // Exactly one file remains, so neither refusal left a partial or temporary file next to
        // the config.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(destination)!));

        await ResetAsync(ValidConfig, "https://configs.invalid/MinimalUI.cfg", destination);

        Assert.Equal(ValidConfig, File.ReadAllText(destination));
    }
}
