/*
 * Shared test helpers: a loopback HTTP server that serves in-memory bytes, temporary directories,
 * zip and file writers, an executable game script, and sample modpack file sets and bootstrap
 * JSON. LocalHttpServer starts serving in its constructor and stops when disposed. BootstrapJson
 * takes two URLs, usually from the server's indexer.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IXLETRA.Launcher.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 that serves the bytes put in Files by path and records each request.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer()
    {
        // Binds to port 0 to learn a free port, then stops so HttpListener can take that port; the
        // prefix must end with '/', as this Uri does.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        // The serve loop runs in the background for the server's lifetime; Dispose ends it.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }
    public Dictionary<string, byte[]> Files { get; } = [];
    public List<string> Requests { get; } = [];

    /// <summary>
    /// Because the base ends with '/', a relative path such as "manifests/pack.json" resolves
    /// beneath it.
    /// </summary>
    public Uri this[string path] => new(BaseAddress, path);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception failure) when (failure is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            // Locked because this loop runs on a different thread from the test that reads
            // Requests.
            lock (Requests)
            {
                Requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl);
            }
            // Lookup uses the absolute path, so keys start with '/' and any query string is
            // ignored.
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                // A HEAD request gets the length header but no body.
                if (context.Request.HttpMethod != "HEAD")
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal static class TestFiles
{
    public static string NewDirectory()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call makes a fresh folder;
        // nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "ixletra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A name ending in '/' becomes a directory entry.
    /// </summary>
    public static byte[] Zip(IEnumerable<KeyValuePair<string, string>> entries)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before ToArray, since it writes the zip's central directory
        // on disposal; ToArray still works after the buffer is closed.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                var entry = archive.CreateEntry(name);
                if (!name.EndsWith('/'))
                {
                    using var stream = entry.Open();
                    stream.Write(Encoding.UTF8.GetBytes(content));
                }
            }
        }
        return buffer.ToArray();
    }

    public static void Write(string root, IEnumerable<KeyValuePair<string, string>> files)
    {
        foreach (var (name, content) in files)
        {
            // Names may contain '/' folders, which are created first; existing files are
            // overwritten.
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
    }

    /// <summary>
    /// A stand-in game: a shell script that writes its arguments, one a line, to args.txt beside it.
    /// </summary>
    public static string GameScript => "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n";

    public static void WriteGame(string path)
    {
        File.WriteAllText(path, GameScript);
        // On Unix the script needs the user execute bit to run; this mode also removes every group
        // and other permission.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// The plugin content can vary so two packs differ in one file; the doorstop config points the
    /// loader at the BepInEx preloader.
    /// </summary>
    public static Dictionary<string, string> WindowsModpack(string plugin = "plugin") => new()
    {
        ["BepInEx/core/BepInEx.Preloader.dll"] = "preloader",
        ["BepInEx/plugins/Ixletra.dll"] = plugin,
        ["winhttp.dll"] = "winhttp",
        ["doorstop_config.ini"] = "[General]\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n"
    };

    /// <summary>
    /// The start script sets the doorstop variables and preload library, then execs the game with
    /// all arguments passed on.
    /// </summary>
    public static Dictionary<string, string> LinuxModpack() => new()
    {
        ["BepInEx/core/BepInEx.Preloader.dll"] = "preloader",
        ["BepInEx/plugins/Ixletra.dll"] = "plugin",
        ["doorstop_libs/libdoorstop_x64.so"] = "doorstop",
        ["start_game_bepinex.sh"] = "#!/bin/sh\nexport DOORSTOP_ENABLED=1\nexport DOORSTOP_TARGET_ASSEMBLY=\"$PWD/BepInEx/core/BepInEx.Preloader.dll\"\nexport LD_PRELOAD=\"$PWD/doorstop_libs/libdoorstop_x64.so\"\nexec ./valheim.x86_64 \"$@\"\n"
    };

    /// <summary>
    /// Only the two URLs vary; the modpack id, channel, version and platform equal those of
    /// ManifestVerifierTests' default manifest, so a context built from the release matches it.
    /// </summary>
    public static string BootstrapJson(Uri manifestUrl, Uri signatureUrl) => $$"""
        {
          "apiVersion": 1,
          "serverTimeUtc": "2026-12-14T10:00:00Z",
          "launcher": { "minimumVersion": "1.0.0", "latestVersion": "1.2.0", "mandatoryUpdate": false, "updateFeedUrl": "https://updates.invalid/feed" },
          "server": { "status": "online", "displayName": "IXLETRA", "onlinePlayers": 3, "maxPlayers": 10, "requiredPackVersion": "2026.12.1", "protocolVersion": 1, "maintenance": null, "lastSuccessfulCheckUtc": null, "connectAddress": "127.0.0.1:2456" },
          "modpack": { "id": "ixletra", "channel": "stable", "version": "2026.12.1", "platform": "windows", "manifestUrl": "{{manifestUrl}}", "signatureUrl": "{{signatureUrl}}", "publishedAtUtc": "2026-12-01T00:00:00Z", "minimumFreeBytes": 3000000000 },
          "announcements": [ { "id": "a1", "severity": "info", "title": "Bienvenue", "body": "Serveur ouvert", "startsAtUtc": "2026-12-01T00:00:00Z", "endsAtUtc": null } ],
          "presentation": null
        }
        """;
}
