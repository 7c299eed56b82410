/*
 * Queries a Steam game server over UDP and parses its info reply. QueryAsync resolves the host and
 * sends the fixed request. It answers one challenge by resending the request with the four
 * challenge bytes appended, then passes the final datagram to ParseInfoResponse. ParseInfoResponse
 * reads the fields in sequence through the span-based ResponseReader.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IXLETRA.Launcher.Infrastructure;

public sealed record SteamServerInfo(
    string Name,
    string Map,
    ushort AppId,
    int Players,
    int MaxPlayers,
    bool PasswordProtected);

public sealed class SteamServerQueryClient
{
    /// <summary>
    /// A2S_INFO request: four 0xFF bytes mark a single-packet message, then type 0x54 and the
    /// null-terminated query string.
    /// </summary>
    private static readonly byte[] InfoRequest =
    [
        0xFF, 0xFF, 0xFF, 0xFF, 0x54,
        .."Source Engine Query\0"u8.ToArray()
    ];

    public async Task<SteamServerInfo> QueryAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("L'hôte Steam Query est vide.", nameof(host));
        }
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
        // Prefers the first IPv4 address and otherwise takes the first address of any family; an
        // empty result throws HostNotFound.
        var address = addresses.FirstOrDefault(static item => item.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault()
            ?? throw new SocketException((int)SocketError.HostNotFound);
        var endpoint = new IPEndPoint(address, port);
        // The socket family matches the chosen address so the send can reach it.
        using var client = new UdpClient(address.AddressFamily);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers the whole exchange, both round trips included, rather than each
        // receive; caller cancellation or the timeout stops any pending send or receive.
        timeoutSource.CancelAfter(timeout);
        await client.SendAsync(InfoRequest, endpoint, timeoutSource.Token);
        var received = await client.ReceiveAsync(timeoutSource.Token);
        var response = received.Buffer;
        if (IsChallenge(response))
        {
            // The 25-byte request becomes 29 bytes, with the last four copied from response
            // offsets 5 to 8. Only one challenge is answered; a second one reaches
            // ParseInfoResponse and fails its type check.
            var challengedRequest = new byte[InfoRequest.Length + 4];
            InfoRequest.CopyTo(challengedRequest, 0);
            response.AsSpan(5, 4).CopyTo(challengedRequest.AsSpan(InfoRequest.Length));
            await client.SendAsync(challengedRequest, endpoint, timeoutSource.Token);
            received = await client.ReceiveAsync(timeoutSource.Token);
            response = received.Buffer;
        }

        return ParseInfoResponse(response);
    }

    public static SteamServerInfo ParseInfoResponse(ReadOnlySpan<byte> response)
    {
        // The first four bytes must read -1 as a little-endian integer; a reply shorter than 6
        // bytes or with any other header is rejected.
        if (response.Length < 6 || BinaryPrimitives.ReadInt32LittleEndian(response) != -1)
        {
            throw new InvalidDataException("La réponse Steam Query est incomplète ou fragmentée.");
        }
        // 0x49 is the only reply type this parser accepts.
        if (response[4] != 0x49)
        {
            throw new InvalidDataException($"Le type de réponse Steam Query 0x{response[4]:X2} n'est pas pris en charge.");
        }

        // Byte 5 is skipped, and the fields start at offset 6.
        var reader = new ResponseReader(response[6..]);
        var name = reader.ReadString();
        var map = reader.ReadString();
        // These two strings, and the three bytes below, are read only to move past them; their
        // values are unused.
        _ = reader.ReadString();
        _ = reader.ReadString();
        var appId = reader.ReadUInt16();
        var players = reader.ReadByte();
        var maxPlayers = reader.ReadByte();
        _ = reader.ReadByte();
        _ = reader.ReadByte();
        _ = reader.ReadByte();
        // Any nonzero byte counts as password protected.
        var passwordProtected = reader.ReadByte();
        return new SteamServerInfo(
            name,
            map,
            appId,
            players,
            maxPlayers,
            passwordProtected != 0);
    }

    private static bool IsChallenge(ReadOnlySpan<byte> response)
    {
        // Requires 9 bytes so that offsets 5 to 8 hold the value QueryAsync copies back.
        return response.Length >= 9 &&
               BinaryPrimitives.ReadInt32LittleEndian(response) == -1 &&
               response[4] == 0x41;
    }

    /// <summary>
    /// Each read consumes bytes from the front of the span, so calls must follow the field order of
    /// the reply; reading past the end throws InvalidDataException.
    /// </summary>
    private ref struct ResponseReader
    {
        private ReadOnlySpan<byte> _remaining;

        public ResponseReader(ReadOnlySpan<byte> data) => _remaining = data;

        public byte ReadByte()
        {
            Ensure(1);
            var value = _remaining[0];
            _remaining = _remaining[1..];
            return value;
        }

        public ushort ReadUInt16()
        {
            Ensure(2);
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_remaining);
            _remaining = _remaining[2..];
            return value;
        }

        public string ReadString()
        {
            // Reads up to the first zero byte and also consumes that terminator; a string with no
            // terminator throws.
            var terminator = _remaining.IndexOf((byte)0);
            if (terminator < 0)
            {
                throw new InvalidDataException("Une chaîne Steam Query n'est pas terminée.");
            }

            // Encoding.UTF8 replaces invalid bytes instead of throwing.
            var value = Encoding.UTF8.GetString(_remaining[..terminator]);
            _remaining = _remaining[(terminator + 1)..];
            return value;
        }

        private readonly void Ensure(int count)
        {
            if (_remaining.Length < count)
            {
                throw new InvalidDataException("La réponse Steam Query est tronquée.");
            }
        }
    }
}
