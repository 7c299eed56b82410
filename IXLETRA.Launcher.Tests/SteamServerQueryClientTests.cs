/*
 * Tests the server info query against a local UDP responder that first demands a challenge and
 * only then answers, and checks that a truncated reply is rejected.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IXLETRA.Launcher.Infrastructure;

namespace IXLETRA.Launcher.Tests;

public class SteamServerQueryClientTests
{
    private static readonly byte[] InfoReply =
    [
        0xFF, 0xFF, 0xFF, 0xFF, 0x49, 0x11,
        .. Encoding.UTF8.GetBytes("IXLETRA\0Midgard\0valheim\0Valheim\0"),
        0x7A, 0x9D, 3, 10, 0, (byte)'d', (byte)'l', 1, 0
    ];

    [Fact]
    public async Task QueryAsync_AnswersTheChallengeAndReadsTheServerInfo()
    {
        // Port 0 lets the system pick a free port, which the client reads back from the socket.
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var answered = Task.Run(async () =>
        {
            var first = await responder.ReceiveAsync();
            await responder.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x41, 1, 2, 3, 4 }, first.RemoteEndPoint);
            var second = await responder.ReceiveAsync();
            // The info reply goes out only if the client's second request ends with the four
            // challenge bytes from the first answer; otherwise a single byte is sent, which the
            // client cannot parse.
            await responder.SendAsync(second.Buffer.AsSpan(^4).SequenceEqual(new byte[] { 1, 2, 3, 4 }) ? InfoReply : [0xFF], second.RemoteEndPoint);
        });

        var info = await new SteamServerQueryClient().QueryAsync(
            "127.0.0.1", ((IPEndPoint)responder.Client.LocalEndPoint!).Port, TimeSpan.FromSeconds(5), CancellationToken.None);
        // Awaiting the responder surfaces any failure it hit while receiving or sending.
        await answered;

        Assert.Equal(new SteamServerInfo("IXLETRA", "Midgard", 40314, 3, 10, PasswordProtected: true), info);
        Assert.Throws<InvalidDataException>(() => SteamServerQueryClient.ParseInfoResponse(InfoReply.AsSpan(..^2)));
    }
}
