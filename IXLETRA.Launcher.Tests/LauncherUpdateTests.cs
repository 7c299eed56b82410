/*
 * Runs the example launcher's build output as real processes to test the launcher self-update. An
 * update copy applies itself over an installed copy, commits once the new launcher has reached its
 * bootstrap, and a completion step that points at the wrong folder is refused.
 */
using System.Diagnostics;
using System.Text;

namespace IXLETRA.Launcher.Tests;

public class LauncherUpdateTests
{
    /// <summary>
    /// The example program's build output, beside this project's own.
    /// </summary>
    private static readonly string ExampleOutput = AppContext.BaseDirectory.Replace("IXLETRA.Launcher.Tests", "IXLETRA.Launcher.Example");
    private static readonly string ExecutableName = "IXLETRA.Launcher.Example" + (OperatingSystem.IsWindows() ? ".exe" : "");

    private static void CopyExample(string destination)
    {
        foreach (var file in Directory.EnumerateFiles(ExampleOutput))
        {
            // File.Copy does not overwrite here, so each destination must start without these file
            // names.
            Directory.CreateDirectory(destination);
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
    }

    private static async Task<(int ExitCode, string Errors)> RunAsync(string executable, string backendUrl, params string[] arguments)
    {
        // Both output streams are redirected so that the errors can be returned with the exit
        // code.
        var info = new ProcessStartInfo(executable, arguments) { RedirectStandardError = true, RedirectStandardOutput = true };
        // An empty home keeps the updated launcher from finding a real Steam install after it signals ready.
        info.Environment["HOME"] = info.Environment["XDG_DATA_HOME"] = Path.GetDirectoryName(executable);
        info.Environment["IXLETRA_BACKEND_URL"] = backendUrl;
        using var process = Process.Start(info)!;
        // Both streams are read while the process runs, so neither pipe can fill and stall the
        // child; standard output is discarded.
        var errors = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        // If the process takes longer than two minutes, WaitAsync throws TimeoutException.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(2));
        return (process.ExitCode, await errors);
    }

    [Fact]
    public async Task ApplyMode_ReplacesTheLauncherAndCommitsOnceTheNewOneIsReady()
    {
        using var server = new LocalHttpServer();
        server.Files["/api/v1/bootstrap"] = Encoding.UTF8.GetBytes(TestFiles.BootstrapJson(server["m.json"], server["m.sig"]));
        var launcherRoot = TestFiles.NewDirectory();
        // The update copy lives under the launcher's own .ixletra/launcher-update folder, which is
        // where completion expects to find it.
        var updateRoot = Path.Combine(launcherRoot, ".ixletra", "launcher-update");
        CopyExample(launcherRoot);
        CopyExample(updateRoot);
        // A process that has already exited gives the update command a real process id to wait
        // for.
        using var exited = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        await exited.WaitForExitAsync();

        // The update copy is given the id to wait for, the executable to replace and a fresh id
        // for the transaction.
        var (exitCode, errors) = await RunAsync(
            Path.Combine(updateRoot, ExecutableName),
            server.BaseAddress.ToString(),
            "--apply-launcher-update", exited.Id.ToString(), Path.Combine(launcherRoot, ExecutableName), Guid.NewGuid().ToString("N"));

        Assert.True(exitCode == 0, errors);
        // Success leaves a committed transaction file, keeps the replaced executable as a
        // .previous copy, and shows in a bootstrap request that the new launcher started.
        Assert.Contains("\"status\":\"committed\"", File.ReadAllText(Path.Combine(updateRoot, "transaction.json")));
        Assert.True(File.Exists(Path.Combine(launcherRoot, ExecutableName + ".previous")));
        Assert.Contains(server.Requests, request => request.StartsWith("GET /api/v1/bootstrap?os="));

        // The update path passed here sits beside the update folder but outside it, so completion
        // must fail with a nonzero exit and the invalid-path message.
        var refused = await RunAsync(
            Path.Combine(launcherRoot, ExecutableName),
            server.BaseAddress.ToString(),
            "--complete-launcher-update", Guid.NewGuid().ToString("N"), updateRoot + "-elsewhere");
        Assert.NotEqual(0, refused.ExitCode);
        Assert.Contains("Le chemin de finalisation de la mise à jour est invalide.", refused.Errors);
    }
}
