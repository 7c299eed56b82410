/*
 * Replaces the launcher EXE on Windows through a handshake between three processes. The running
 * launcher calls ScheduleWindowsReplacement, which starts the downloaded EXE from
 * .ixletra/launcher-update beside itself with the apply argument, its own process ID, the
 * destination path and a transaction GUID. It then waits for an accepted-<id> marker. In that
 * helper, TryHandleCommandLine calls ApplyUpdate, which waits for the old process to exit and
 * swaps the EXE while keeping a ".previous" backup. ApplyUpdate then starts the swapped EXE with
 * the complete argument. That launcher records a ready path, and its SignalReady call writes the
 * ready-<id> file that ApplyUpdate waits for before committing; otherwise ApplyUpdate rolls back.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace IXLETRA.Launcher.Infrastructure;

public static class LauncherUpdateRuntime
{
    private const string ApplyArgument = "--apply-launcher-update";
    private const string CompleteArgument = "--complete-launcher-update";
    /// <summary>
    /// Set only by the complete argument and cleared by SignalReady, so a second SignalReady call
    /// does nothing.
    /// </summary>
    private static string? _readyPath;

    public static bool IsCompletingUpdate => _readyPath is not null;

    /// <summary>
    /// Returns true only after ApplyUpdate has finished in this process, and its exceptions
    /// propagate. The complete argument returns false, so normal start-up continues with
    /// IsCompletingUpdate true. Any other arguments return false with no effect, and a non-numeric
    /// process ID makes int.Parse throw.
    /// </summary>
    public static bool TryHandleCommandLine(string[] args)
    {
        if (args.Length == 4 && args[0] == ApplyArgument)
        {
            ApplyUpdate(
                int.Parse(args[1], CultureInfo.InvariantCulture),
                args[2],
                args[3]);
            return true;
        }
        if (args.Length == 3 && args[0] == CompleteArgument)
        {
            var root = Path.GetFullPath(args[2]);
            var transactionId = ParseTransactionId(args[1]);
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Le chemin du launcher actif est introuvable.");
            var expectedRoot = Path.Combine(
                Path.GetDirectoryName(executable)!,
                ".ixletra",
                "launcher-update");
            // The root must be the .ixletra/launcher-update folder beside the running EXE, so a
            // command line cannot make SignalReady write a file elsewhere.
            if (!string.Equals(root, Path.GetFullPath(expectedRoot), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Le chemin de finalisation de la mise à jour est invalide.");
            }
            // This builds the same ready-<id> name that ApplyUpdate polls, since both use the same
            // folder and id.
            _readyPath = Path.Combine(root, $"ready-{transactionId:N}");
        }
        return false;
    }

    /// <summary>
    /// The file's existence, not its timestamp content, is what ApplyUpdate waits for.
    /// </summary>
    public static void SignalReady()
    {
        if (_readyPath is null)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_readyPath)!);
        File.WriteAllText(_readyPath, DateTimeOffset.UtcNow.ToString("O"));
        _readyPath = null;
    }

    public static void ScheduleWindowsReplacement(string downloadedExecutable, string currentExecutable)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Le remplacement natif du launcher requiert Windows.");
        }
        var source = Path.GetFullPath(downloadedExecutable);
        var destination = Path.GetFullPath(currentExecutable);
        // The downloaded EXE's own folder is the update root, which ValidatePaths requires to be
        // .ixletra/launcher-update beside the current EXE.
        var root = Path.GetDirectoryName(source)!;
        ValidatePaths(source, destination, root);
        var transactionId = Guid.NewGuid();
        var acceptedPath = Path.Combine(root, $"accepted-{transactionId:N}");
        File.Delete(acceptedPath);
        var info = new ProcessStartInfo(source)
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { ApplyArgument }
        };
        // The argument order must match the apply branch of TryHandleCommandLine: flag, process
        // ID, destination, id, which makes the four arguments it checks for.
        info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add(destination);
        info.ArgumentList.Add(transactionId.ToString("N"));
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Le nouvel EXE n’a pas pu démarrer en mode mise à jour.");
        // The loop polls every 100 ms for up to 15 s. Returning means only that the helper
        // accepted the update, and ApplyUpdate then waits for this process ID to exit before
        // swapping.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(acceptedPath))
            {
                return;
            }
            if (process.HasExited)
            {
                throw new InvalidOperationException($"Le nouvel EXE a refusé la mise à jour (code {process.ExitCode}).");
            }
            Thread.Sleep(100);
        }
        // On timeout the helper's process tree is killed, errors such as it having already exited
        // are ignored, and a TimeoutException follows.
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(TimeSpan.FromSeconds(5));
        }
        catch (Exception failure) when (failure is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        throw new TimeoutException("Le nouvel EXE n’a pas confirmé la prise en charge de la mise à jour.");
    }

    private static void ApplyUpdate(int previousProcessId, string destinationArgument, string transactionArgument)
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Le chemin du nouvel EXE est introuvable.");
        var destination = Path.GetFullPath(destinationArgument);
        var root = Path.GetDirectoryName(source)!;
        var transactionId = ParseTransactionId(transactionArgument);
        ValidatePaths(source, destination, root);
        var acceptedPath = Path.Combine(root, $"accepted-{transactionId:N}");
        var readyPath = Path.Combine(root, $"ready-{transactionId:N}");
        var transactionPath = Path.Combine(root, "transaction.json");
        var logPath = Path.Combine(root, "launcher-update.log");
        // For a destination of C:\Games\Launcher.exe, the backup is
        // C:\Games\Launcher.exe.previous.
        var backupPath = destination + ".previous";
        // A copy of this process's EXE is promoted, so the running source file itself is never
        // moved.
        var stagedPath = Path.Combine(root, $"promote-{transactionId:N}.exe");
        var failedPath = Path.Combine(root, $"failed-{transactionId:N}.exe");
        Directory.CreateDirectory(root);
        // FileShare.None makes a second apply process fail to open update.lock before it writes
        // any state; the lock is held until the method returns.
        using var lockStream = new FileStream(
            Path.Combine(root, "update.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        Process? updatedProcess = null;
        var replaced = false;
        var previousExited = false;
        try
        {
            // The state is written before the marker, so transaction.json already says "accepted"
            // when the scheduling process sees the marker.
            WriteState(transactionPath, transactionId, "accepted", destination, backupPath);
            File.WriteAllText(acceptedPath, DateTimeOffset.UtcNow.ToString("O"));
            WriteLog(logPath, $"Transaction {transactionId:N} acceptée. Destination={destination}");
            // Waits up to 60 s and throws TimeoutException if the old launcher is still running.
            WaitForExit(previousProcessId, TimeSpan.FromSeconds(60));
            previousExited = true;
            File.Copy(source, stagedPath, overwrite: true);
            // Compares SHA-256 hashes so a truncated or altered copy is never promoted.
            EnsureSameHash(source, stagedPath);
            ReplaceWithRetries(stagedPath, destination, backupPath, logPath);
            // From this point on a failure must restore the backup; before it the old launcher is
            // still in place and is simply restarted, once its process has exited.
            replaced = true;
            WriteState(transactionPath, transactionId, "pending-health", destination, backupPath);
            updatedProcess = StartUpdatedLauncher(destination, transactionId, root);
            // Polls every 200 ms for up to 60 s for the ready file. An early exit of the new
            // launcher or a timeout both throw and lead to rollback.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(readyPath))
                {
                    WriteState(transactionPath, transactionId, "committed", destination, backupPath);
                    WriteLog(logPath, $"Transaction {transactionId:N} validée par le nouveau launcher.");
                    return;
                }
                if (updatedProcess.HasExited)
                {
                    throw new InvalidOperationException($"Le nouveau launcher s’est fermé avant validation (code {updatedProcess.ExitCode}).");
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("Le nouveau launcher n’a pas confirmé son initialisation.");
        }
        catch (Exception failure)
        {
            WriteLog(logPath, $"Échec transaction {transactionId:N} : {failure.Message}");
            // The new launcher is killed first so its EXE is no longer in use when the rollback
            // tries to replace it.
            if (updatedProcess is not null && !updatedProcess.HasExited)
            {
                try
                {
                    updatedProcess.Kill(entireProcessTree: true);
                    updatedProcess.WaitForExit(TimeSpan.FromSeconds(10));
                }
                catch (Exception cleanupFailure) when (cleanupFailure is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            // After the swap the backup is restored; before it the old EXE is untouched and only
            // restarted, and nothing is started if the old process may still be running.
            if (replaced)
            {
                TryRollback(destination, backupPath, failedPath, logPath);
            }
            else if (previousExited)
            {
                TryStartExistingLauncher(destination, logPath);
            }
            // The original failure propagates out of TryHandleCommandLine after the recovery
            // steps.
            throw;
        }
        finally
        {
            // In every outcome the markers and the staged copy are removed, while
            // transaction.json, the log and the backup remain.
            updatedProcess?.Dispose();
            TryDelete(acceptedPath);
            TryDelete(readyPath);
            TryDelete(stagedPath);
        }
    }

    /// <summary>
    /// Makes up to 60 attempts one second apart, retrying only IO and access errors, for example
    /// while the destination is still locked. File.Replace moves the source onto the destination
    /// and the old destination to the backup. With no destination, a plain move is made and no
    /// backup results. After the last failure it throws IOException with that failure as the inner
    /// exception.
    /// </summary>
    private static void ReplaceWithRetries(string source, string destination, string backup, string logPath)
    {
        Exception? lastFailure = null;
        for (var attempt = 1; attempt <= 60; attempt++)
        {
            try
            {
                NormalizeAttributes(backup);
                NormalizeAttributes(destination);
                if (File.Exists(backup))
                {
                    File.Delete(backup);
                }
                if (File.Exists(destination))
                {
                    File.Replace(source, destination, backup, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(source, destination);
                }
                WriteLog(logPath, $"Remplacement atomique réussi à la tentative {attempt}.");
                return;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                lastFailure = failure;
                Thread.Sleep(1_000);
            }
        }
        throw new IOException("Le launcher est resté verrouillé pendant une minute.", lastFailure);
    }

    /// <summary>
    /// Without a backup it does nothing. Otherwise File.Replace puts the backup back and keeps the
    /// rejected EXE as failed-&lt;id&gt;.exe, then restarts the launcher. Like ReplaceWithRetries
    /// it retries 60 times, but on giving up it only logs and never throws for IO errors.
    /// </summary>
    private static void TryRollback(string destination, string backup, string failed, string logPath)
    {
        if (!File.Exists(backup))
        {
            return;
        }
        Exception? lastFailure = null;
        for (var attempt = 1; attempt <= 60; attempt++)
        {
            try
            {
                if (File.Exists(destination))
                {
                    File.Replace(backup, destination, failed, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(backup, destination);
                }
                TryStartExistingLauncher(destination, logPath);
                WriteLog(logPath, $"Ancien launcher restauré à la tentative {attempt}.");
                return;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                lastFailure = failure;
                Thread.Sleep(1_000);
            }
        }
        WriteLog(logPath, "Rollback impossible : " + lastFailure?.Message);
    }

    /// <summary>
    /// Never throws; success or failure only goes to the log.
    /// </summary>
    private static void TryStartExistingLauncher(string destination, string logPath)
    {
        try
        {
            if (!File.Exists(destination))
            {
                return;
            }
            Process.Start(new ProcessStartInfo(destination)
            {
                WorkingDirectory = Path.GetDirectoryName(destination)!,
                UseShellExecute = false
            });
            WriteLog(logPath, "Launcher existant relancé.");
        }
        catch (Exception failure)
        {
            WriteLog(logPath, "Relance du launcher impossible : " + failure.Message);
        }
    }

    /// <summary>
    /// The arguments match the complete branch of TryHandleCommandLine: flag, id and root, making
    /// three.
    /// </summary>
    private static Process StartUpdatedLauncher(string destination, Guid transactionId, string updateRoot)
    {
        var info = new ProcessStartInfo(destination)
        {
            WorkingDirectory = Path.GetDirectoryName(destination)!,
            UseShellExecute = false,
            ArgumentList = { CompleteArgument, transactionId.ToString("N"), updateRoot }
        };
        return Process.Start(info) ?? throw new InvalidOperationException("Le launcher mis à jour n’a pas pu démarrer.");
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that ID, which is treated as the
    /// old launcher having already exited.
    /// </summary>
    private static void WaitForExit(int processId, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(timeout))
            {
                throw new TimeoutException("L’ancien launcher ne s’est pas fermé dans le délai prévu.");
            }
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// The source must sit directly in the .ixletra/launcher-update folder beside the destination,
    /// which ties both processes to the same folder layout.
    /// </summary>
    private static void ValidatePaths(string source, string destination, string updateRoot)
    {
        // For a destination of C:\Games\Launcher.exe, the root must be
        // C:\Games\.ixletra\launcher-update, and the source must be a file directly in it.
        var expectedRoot = Path.Combine(Path.GetDirectoryName(destination)!, ".ixletra", "launcher-update");
        if (!string.Equals(Path.GetFullPath(updateRoot), Path.GetFullPath(expectedRoot), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(source), Path.GetFullPath(updateRoot), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Les chemins de la transaction de mise à jour sont invalides.");
        }
    }

    private static void EnsureSameHash(string left, string right)
    {
        using var leftStream = File.OpenRead(left);
        using var rightStream = File.OpenRead(right);
        var leftHash = SHA256.HashData(leftStream);
        var rightHash = SHA256.HashData(rightStream);
        if (!CryptographicOperations.FixedTimeEquals(leftHash, rightHash))
        {
            throw new InvalidDataException("La copie de promotion du launcher est corrompue.");
        }
    }

    /// <summary>
    /// Writing to a ".tmp" file and then moving it over the target replaces transaction.json as a
    /// whole with id, status, destination, backup and a UTC time.
    /// </summary>
    private static void WriteState(string path, Guid id, string status, string destination, string backup)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new
        {
            id,
            status,
            destination,
            backup,
            at = DateTimeOffset.UtcNow
        }));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// IO and access errors are swallowed so logging never interrupts an update or rollback.
    /// </summary>
    private static void WriteLog(string path, string message)
    {
        try
        {
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, the same form that ToString("N") uses when
    /// building the arguments.
    /// </summary>
    private static Guid ParseTransactionId(string value)
    {
        if (!Guid.TryParseExact(value, "N", out var id))
        {
            throw new ArgumentException("L’identifiant de transaction est invalide.");
        }
        return id;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The read-only flag is cleared because deleting or replacing a read-only file fails with an
    /// access error.
    /// </summary>
    private static void NormalizeAttributes(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
