/*
 * Installs and updates a game and a mod pack from HTTP(S) ZIP archives into a launcher folder, and
 * merges a separate configuration archive into the installed mod tree. Callers fetch remote
 * version markers with GetRemoteStateAsync and compare them with the marker files read by
 * ReadLocalState. InstallOrUpdateAsync then picks a full reinstall, a mod-pack-only update or a
 * plain state rewrite. Each archive goes through DownloadAsync (a cache with resume),
 * ValidateArchive (entry names, links, sizes) and ExtractAsync into a staging folder, and the
 * staged tree is swapped in with a backup that is restored if a later step throws. Every HTTP
 * request goes through SendAsync, which follows redirects by hand so each hop passes ValidateUri;
 * WriteState runs after a verified swap, or alone when only the recorded state differs.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IXLETRA.Launcher.Core.Security;

namespace IXLETRA.Launcher.Infrastructure;

/// <summary>
/// Owns a private HttpClient, so one instance should be reused for its checks, downloads and
/// installs and disposed when the launcher is done with it.
/// </summary>
public sealed class LegacyReleaseInstaller : IDisposable
{
    /// <summary>
    /// Cap on the summed uncompressed size of a game or mod archive, 16 GiB, enforced by
    /// ValidateArchive.
    /// </summary>
    private const long MaximumExpandedBytes = 17_179_869_184;
    /// <summary>
    /// Cap on a downloaded game or mod archive, 4 GiB, checked against the HEAD size before
    /// downloading and against the running byte count while downloading.
    /// </summary>
    private const long MaximumArchiveBytes = 4_294_967_296;
    /// <summary>
    /// Cap on the configuration archive download, 64 MiB, checked against Content-Length and again
    /// as bytes arrive.
    /// </summary>
    private const long MaximumConfigArchiveBytes = 67_108_864;
    private readonly LegacyReleaseOptions _options;
    private readonly HttpClient _httpClient;
    private readonly string _launcherRoot;
    /// <summary>
    /// Hidden folder under the launcher root that holds the cache, staging, backups and the JSON
    /// state file.
    /// </summary>
    private readonly string _metadataRoot;
    private readonly string _gameDirectory;
    private readonly LegacyPlatformProfile _platform;

    /// <summary>
    /// Builds every path once from the arguments and rejects any configured URL that ValidateUri
    /// refuses, so a bad option fails here and not midway through an install.
    /// </summary>
    public LegacyReleaseInstaller(
        LegacyReleaseOptions options,
        string launcherRoot,
        string? gameDirectory = null,
        LegacyPlatformProfile? platform = null,
        bool allowConcurrentGameProcesses = false)
    {
        _options = options;
        // Paths are made absolute once, so the prefix and relative-path checks in
        // EnsureNoLinksBelowRoot compare like with like.
        _launcherRoot = Path.GetFullPath(launcherRoot);
        _metadataRoot = Path.Combine(_launcherRoot, ".ixletra");
        // Without an explicit game directory, the game lives in a fixed subfolder of the launcher
        // root.
        _gameDirectory = Path.GetFullPath(gameDirectory ?? Path.Combine(_launcherRoot, "Valheim"));
        // A null platform falls back to the Windows profile, which decides the executable name,
        // the process names and whether the game archive is installed by this class.
        _platform = platform ?? LegacyPlatformProfile.Windows;
        AllowConcurrentGameProcesses = allowConcurrentGameProcesses;
        // Automatic redirects are turned off because SendAsync follows them itself and validates
        // each target; without this, the handler could follow a redirect to a scheme or host that
        // ValidateUri would reject.
        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        });
        // No overall request timeout, since a multi-gigabyte download can legitimately take hours;
        // DownloadAsync instead gives up when a single read stalls for two minutes.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        ValidateUri(options.ValheimArchiveUrl);
        ValidateUri(options.ModpackArchiveUrl);
        ValidateUri(options.ConfigArchiveUrl);
        ValidateUri(options.ValheimVersionUrl);
        ValidateUri(options.ModpackVersionUrl);
        // The overlay URLs are optional, so they are validated only when they are set.
        if (options.ModpackOverlayArchiveUrl is not null)
        {
            ValidateUri(options.ModpackOverlayArchiveUrl);
        }
        if (options.ModpackOverlayVersionUrl is not null)
        {
            ValidateUri(options.ModpackOverlayVersionUrl);
        }
    }

    public string GameDirectory => _gameDirectory;
    public bool AllowConcurrentGameProcesses { get; }
    /// <summary>
    /// Installed means only that the platform's game executable exists in the game directory; no
    /// version is checked here.
    /// </summary>
    public bool IsGameInstalled => File.Exists(Path.Combine(GameDirectory, _platform.GameExecutable));
    /// <summary>
    /// Defers to LegacyBepInExValidator with the platform profile, so the mod check can differ
    /// between platforms.
    /// </summary>
    public bool IsModpackInstalled => IsModpackInstalledAt(GameDirectory);

    /// <summary>
    /// Current requires the executable, a valid mod tree and a recorded local state equal to the
    /// target; a null local state counts as not current.
    /// </summary>
    public bool IsCurrent(LegacyReleaseState target) =>
        IsGameInstalled && IsModpackInstalled && ReadLocalState() == target;

    /// <summary>
    /// Fetches the game marker and then the mod marker in sequence; when an overlay is configured,
    /// its marker is appended with a pipe, so mod "a" plus overlay "b" becomes "a|b" and a change
    /// in either one triggers a mod update.
    /// </summary>
    public async Task<LegacyReleaseState> GetRemoteStateAsync(CancellationToken cancellationToken)
    {
        var valheim = await GetVersionAsync(_options.ValheimVersionUrl, cancellationToken);
        var modpack = await GetVersionAsync(_options.ModpackVersionUrl, cancellationToken);
        if (_options.ModpackOverlayVersionUrl is not null)
        {
            modpack = modpack + "|" + await GetVersionAsync(_options.ModpackOverlayVersionUrl, cancellationToken);
        }
        return new LegacyReleaseState(valheim, modpack);
    }

    /// <summary>
    /// Reads the recorded versions from the first source present, in this order: the two .txt
    /// marker files, then the two extensionless marker files, then the JSON file in the metadata
    /// folder. A marker pair counts only when both of its files exist.
    /// </summary>
    public LegacyReleaseState? ReadLocalState()
    {
        var currentValheim = Path.Combine(_launcherRoot, "valheim_datetime.txt");
        var currentModpack = Path.Combine(_launcherRoot, "modpack_datetime.txt");
        if (File.Exists(currentValheim) && File.Exists(currentModpack))
        {
            return new LegacyReleaseState(
                File.ReadAllText(currentValheim).Trim(),
                File.ReadAllText(currentModpack).Trim());
        }

        var legacyValheim = Path.Combine(_launcherRoot, "valheim_datetime");
        var legacyModpack = Path.Combine(_launcherRoot, "modpack_datetime");
        if (File.Exists(legacyValheim) && File.Exists(legacyModpack))
        {
            return new LegacyReleaseState(
                File.ReadAllText(legacyValheim).Trim(),
                File.ReadAllText(legacyModpack).Trim());
        }

        // Falls back to the JSON state only when neither marker pair is complete.
        var metadataPath = Path.Combine(_metadataRoot, "legacy-state.json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }

        // Unparseable JSON is treated as no recorded state, which leads the next install to redo
        // its work instead of failing.
        try
        {
            return JsonSerializer.Deserialize<LegacyReleaseState>(File.ReadAllText(metadataPath));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Chooses the least work that reaches the target. A differing game version, or a missing game
    /// on a platform that ships the game archive, causes a full reinstall. Otherwise a differing or
    /// missing mod pack causes a mod-only update, and if both already match only the state files
    /// are rewritten.
    /// </summary>
    public async Task InstallOrUpdateAsync(
        LegacyReleaseState target,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        // The install refuses to start while a game process is running, because replacing files
        // that a live process holds open would fail midway.
        if (IsGameRunning())
        {
            throw new InvalidOperationException("Fermez Valheim avant de lancer l'installation.");
        }

        // The metadata folder is checked for links before it is created, so the cache, staging and
        // backup paths below it cannot be redirected outside the launcher root.
        EnsureNoLinksBelowRoot(_metadataRoot, _launcherRoot);
        Directory.CreateDirectory(_metadataRoot);
        var local = ReadLocalState();
        // On platforms whose profile does not install the game archive, the game must already be
        // present, since only the mod pack can be laid down here.
        if (!IsGameInstalled && !_platform.InstallsGameArchive)
        {
            throw new InvalidOperationException(
                "Installez d’abord la version Linux native de Valheim avec Steam.");
        }

        // With no local state, local?.ValheimVersion is null and differs from the target, so a
        // first run on such a platform takes the full path.
        if (_platform.InstallsGameArchive && (!IsGameInstalled || local?.ValheimVersion != target.ValheimVersion))
        {
            await InstallFullReleaseAsync(target, progress, cancellationToken);
        }
        else if (!IsModpackInstalled || local?.ModpackVersion != target.ModpackVersion)
        {
            // A mod-only update keeps the existing game files and replaces only the top-level
            // entries the mod archive provides.
            await UpdateModpackAsync(target, progress, cancellationToken);
        }
        else if (local != target)
        {
            // Reached when the files are already correct but the recorded state is missing or
            // stale, for example after the JSON state was unreadable.
            WriteState(target);
        }
    }

    /// <summary>
    /// Downloads the configuration archive into a throwaway staging folder, validates it and merges
    /// it into the mod tree under the game directory. The staging folder, including the per-file
    /// backups the merge makes, is deleted whether the merge succeeds or fails.
    /// </summary>
    public async Task ApplyLaunchConfigAsync(
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!IsGameInstalled || !IsModpackInstalled)
        {
            throw new InvalidOperationException(
                "Valheim et le modpack doivent être installés avant la synchronisation des configurations.");
        }
        if (IsGameRunning())
        {
            throw new InvalidOperationException("Fermez Valheim avant de synchroniser les configurations.");
        }

        // A fresh GUID per call keeps concurrent or leftover staging folders from colliding with
        // one another.
        var transactionId = Guid.NewGuid().ToString("N");
        var transactionRoot = Path.Combine(_metadataRoot, "staging", "config-" + transactionId);
        var archivePath = Path.Combine(transactionRoot, "Config.zip");
        var backupRoot = Path.Combine(transactionRoot, "backup");
        // Both the shared staging parent and this transaction's folder are checked before anything
        // is created under them.
        EnsureNoLinksBelowRoot(Path.Combine(_metadataRoot, "staging"), _launcherRoot);
        EnsureNoLinksBelowRoot(transactionRoot, _launcherRoot);
        Directory.CreateDirectory(transactionRoot);

        try
        {
            progress.Report(new OperationProgress("Téléchargement des configurations", 0, null));
            // The archive is fetched fresh on every call; configuration downloads do not use the
            // resumable cache that DownloadAsync keeps.
            using var response = await SendAsync(
                HttpMethod.Get,
                _options.ConfigArchiveUrl,
                null,
                cancellationToken);
            // A missing Content-Length compares as false here, so an unannounced size passes and
            // is caught by the running count below.
            if (response.Content.Headers.ContentLength > MaximumConfigArchiveBytes)
            {
                throw new IOException("L'archive de configuration dépasse la taille maximale autorisée.");
            }

            // FileMode.CreateNew fails if the file already exists, which cannot happen in a folder
            // named by a new GUID unless something else wrote into it.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                archivePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                64 * 1024,
                useAsync: true))
            {
                var announcedSize = response.Content.Headers.ContentLength;
                var buffer = new byte[64 * 1024];
                long downloaded = 0;
                var speedMeter = new TransferSpeedMeter();
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    downloaded += read;
                    // Counting bytes as they arrive bounds the file even when the server sent no
                    // length or understated it; 64 MiB plus one byte stops the loop.
                    if (downloaded > MaximumConfigArchiveBytes)
                    {
                        throw new IOException("L'archive de configuration dépasse la taille maximale autorisée.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Percent is computed only when the server announced a positive size; for
                    // example 16 MiB of a 64 MiB announcement reports 25.
                    progress.Report(new OperationProgress(
                        "Téléchargement des configurations",
                        announcedSize is > 0 ? downloaded * 100.0 / announcedSize.Value : 0,
                        speedMeter.AddBytes(read)));
                }
            }

            // ValidateArchive must run before the merge, because MergeConfigArchiveAsync relies on
            // it to reject duplicate entries and symbolic-link entries.
            ValidateArchive(archivePath, LegacyArchiveKind.ModpackConfig);
            // The live mod folder is checked for links before the merge writes into it.
            EnsureNoLinksBelowRoot(Path.Combine(GameDirectory, "BepInEx"), GameDirectory);
            await MergeConfigArchiveAsync(
                archivePath,
                Path.Combine(GameDirectory, "BepInEx"),
                backupRoot,
                progress,
                cancellationToken);
        }
        finally
        {
            // The staging folder is removed even after a failed merge; by then the merge's own
            // rollback has already copied back any files it replaced.
            if (Directory.Exists(transactionRoot))
            {
                Directory.Delete(transactionRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Replaces the whole game directory with a freshly built tree. Both archives are downloaded
    /// first, the game is extracted into staging, the mod pack (and the overlay, if configured) is
    /// extracted on top, and the result is verified before any live file moves. The old directory
    /// is then moved into a timestamped backup and the staged one takes its place; if that swap or
    /// its verification fails, the backup is moved back.
    /// </summary>
    private async Task InstallFullReleaseAsync(
        LegacyReleaseState target,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        // Downloads finish before staging begins, so a network failure leaves the live install
        // untouched.
        var valheimArchive = await DownloadAsync(
            _options.ValheimArchiveUrl, "valheim", target.ValheimVersion, LegacyArchiveKind.Game,
            "Téléchargement de Valheim", progress, cancellationToken);
        var modpackArchive = await DownloadAsync(
            _options.ModpackArchiveUrl, "modpack", target.ModpackVersion, LegacyArchiveKind.Modpack,
            "Téléchargement du modpack", progress, cancellationToken);
        // The overlay is cached under its own name but keyed by the mod version, so a new mod
        // version fetches a new overlay as well.
        string? overlayArchive = _options.ModpackOverlayArchiveUrl is null ? null :
            await DownloadAsync(_options.ModpackOverlayArchiveUrl, "modpack-admin", target.ModpackVersion,
                LegacyArchiveKind.ModpackOverlay, "Téléchargement de l’overlay Staff", progress, cancellationToken);

        var transactionId = Guid.NewGuid().ToString("N");
        var transactionRoot = Path.Combine(_metadataRoot, "staging", transactionId);
        // The backup name combines a UTC timestamp with the transaction GUID so repeated installs
        // do not collide; these backups are not deleted by this method after a successful install.
        var backupRoot = Path.Combine(_metadataRoot, "backups", $"legacy-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{transactionId}");
        EnsureNoLinksBelowRoot(Path.Combine(_metadataRoot, "staging"), _launcherRoot);
        EnsureNoLinksBelowRoot(transactionRoot, _launcherRoot);
        Directory.CreateDirectory(transactionRoot);

        try
        {
            progress.Report(new OperationProgress("Extraction de Valheim", 0, null));
            // The game archive is expected to hold a single top folder matching the default game
            // folder name, which lands at transactionRoot/Valheim and is checked on the next line.
            await ExtractAsync(valheimArchive, transactionRoot, LegacyArchiveKind.Game, progress, cancellationToken);
            var stagedGame = Path.Combine(transactionRoot, "Valheim");
            if (!File.Exists(Path.Combine(stagedGame, _platform.GameExecutable)))
            {
                throw new InvalidDataException("La release Valheim ne contient pas " + _platform.GameExecutable + ".");
            }
            // The executable bit may not survive ZIP extraction on Unix, so it is set explicitly;
            // on Windows this is a no-op.
            ApplyExecutableMode(Path.Combine(stagedGame, _platform.GameExecutable));

            progress.Report(new OperationProgress("Installation du modpack", 0, null));
            // The mod archive is extracted into the staged game folder; because ExtractAsync uses
            // CreateNew for this kind, a mod entry that collides with a game file already staged
            // aborts extraction instead of overwriting it.
            await ExtractAsync(modpackArchive, stagedGame, LegacyArchiveKind.Modpack, progress, cancellationToken);
            if (overlayArchive is not null)
            {
                await ExtractAsync(overlayArchive, stagedGame, LegacyArchiveKind.ModpackOverlay, progress, cancellationToken);
            }
            // The mod tree is verified in staging before the live directory is touched.
            EnsureModpackInstalledAt(stagedGame);
            ApplyPlatformFileModes(stagedGame);
            // LegacyPlayerConfigPreserver receives the live and staged trees before the live tree
            // is moved away, so it can carry player files across into the new tree.
            LegacyPlayerConfigPreserver.PreserveForFullInstall(GameDirectory, stagedGame);

            EnsureNoLinksBelowRoot(Path.Combine(_metadataRoot, "backups"), _launcherRoot);
            EnsureNoLinksBelowRoot(backupRoot, _launcherRoot);
            Directory.CreateDirectory(backupRoot);
            // On a first install there is no live directory, so nothing is backed up and a
            // rollback simply deletes the partly moved tree.
            if (Directory.Exists(GameDirectory))
            {
                Directory.Move(GameDirectory, Path.Combine(backupRoot, "Valheim"));
            }
            try
            {
                // Directory.Move is a rename when staging and the game directory share a volume,
                // which is why staging lives under the launcher root.
                Directory.Move(stagedGame, GameDirectory);
                EnsureModpackInstalledAt(GameDirectory);
                WriteState(target);
            }
            catch
            {
                // Rollback removes whatever now sits at the game path and moves the backup back,
                // then rethrows so the caller sees the original error; the state file is not
                // rewritten.
                if (Directory.Exists(GameDirectory))
                {
                    Directory.Delete(GameDirectory, true);
                }
                var backupGame = Path.Combine(backupRoot, "Valheim");
                if (Directory.Exists(backupGame))
                {
                    Directory.Move(backupGame, GameDirectory);
                }
                throw;
            }
        }
        finally
        {
            // Staging is removed in every outcome; after a successful move it holds only leftovers
            // of the downloaded trees.
            if (Directory.Exists(transactionRoot))
            {
                Directory.Delete(transactionRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Replaces only the top-level entries that the mod archive provides and leaves the rest of the
    /// game directory alone. On Windows the BepInEx entry is overlaid file by file in place; every
    /// other entry is moved aside into a backup and then replaced by a rename from staging. Any
    /// failure after the first live change deletes what was installed and moves every backup entry
    /// back.
    /// </summary>
    private async Task UpdateModpackAsync(
        LegacyReleaseState target,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        var archive = await DownloadAsync(
            _options.ModpackArchiveUrl, "modpack", target.ModpackVersion, LegacyArchiveKind.Modpack,
            "Téléchargement du modpack", progress, cancellationToken);
        string? overlayArchive = _options.ModpackOverlayArchiveUrl is null ? null :
            await DownloadAsync(_options.ModpackOverlayArchiveUrl, "modpack-admin", target.ModpackVersion,
                LegacyArchiveKind.ModpackOverlay, "Téléchargement de l’overlay Staff", progress, cancellationToken);
        var transactionId = Guid.NewGuid().ToString("N");
        var transactionRoot = Path.Combine(_metadataRoot, "staging", transactionId);
        var stagedRoot = Path.Combine(transactionRoot, "modpack");
        var backupRoot = Path.Combine(_metadataRoot, "backups", $"modpack-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{transactionId}");
        EnsureNoLinksBelowRoot(Path.Combine(_metadataRoot, "staging"), _launcherRoot);
        EnsureNoLinksBelowRoot(transactionRoot, _launcherRoot);
        // Creating stagedRoot also creates transactionRoot above it.
        Directory.CreateDirectory(stagedRoot);
        try
        {
            progress.Report(new OperationProgress("Extraction du modpack", 0, null));
            await ExtractAsync(archive, stagedRoot, LegacyArchiveKind.Modpack, progress, cancellationToken);
            if (overlayArchive is not null)
            {
                await ExtractAsync(
                    overlayArchive,
                    stagedRoot,
                    LegacyArchiveKind.ModpackOverlay,
                    progress,
                    cancellationToken);
            }
            // The staged mod is verified before anything in the game directory changes.
            EnsureModpackInstalledAt(stagedRoot);
            ApplyPlatformFileModes(stagedRoot);
            EnsureNoLinksBelowRoot(Path.Combine(GameDirectory, "BepInEx"), GameDirectory);
            LegacyPlayerConfigPreserver.PreserveForModpackUpdate(GameDirectory, stagedRoot);
            // On Windows, read-only attributes in the game tree are cleared so the later moves,
            // copies and deletes do not fail with access errors.
            ClearReadOnlyAttributes(GameDirectory);

            EnsureNoLinksBelowRoot(Path.Combine(_metadataRoot, "backups"), _launcherRoot);
            EnsureNoLinksBelowRoot(backupRoot, _launcherRoot);
            Directory.CreateDirectory(backupRoot);
            // BepInEx is sorted last, so it is replaced after the other top-level entries; for
            // staged entries "BepInEx", "doorstop_config.ini" and "winhttp.dll" the order becomes
            // the two files, then BepInEx.
            var targets = Directory.EnumerateFileSystemEntries(stagedRoot)
                .Select(path => Path.GetFileName(path)
                    ?? throw new InvalidDataException("Une cible du modpack est invalide."))
                .OrderBy(name => name.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ToArray();
            // Only entries that were actually moved or overlaid into place are listed here, so
            // rollback removes new content and never touches something that was never replaced.
            var installed = new List<string>();
            try
            {
                // First pass: move each live entry aside into the backup (or overlay BepInEx on
                // Windows), so the second pass renames into empty names.
                foreach (var name in targets)
                {
                    var live = Path.Combine(GameDirectory, name);
                    var backup = Path.Combine(backupRoot, name);
                    // The live path is checked for links before it is moved or written through.
                    EnsureNoLinksBelowRoot(live, GameDirectory);
                    var staged = Path.Combine(stagedRoot, name);
                    // On Windows the BepInEx folder is overlaid instead of renamed, and it is
                    // added to installed right away because its live contents have already
                    // changed.
                    if (name.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) &&
                        OperatingSystem.IsWindows())
                    {
                        await OverlayDirectoryWithRollbackAsync(staged, live, backup, cancellationToken);
                        installed.Add(name);
                    }
                    else if (Directory.Exists(live) || File.Exists(live))
                    {
                        // Entries that do not yet exist live have no backup; the second pass
                        // simply creates them.
                        await MoveWithRetriesAsync(live, backup, cancellationToken);
                    }
                }
                // Second pass: rename each staged entry into the game directory, skipping BepInEx
                // on Windows because its overlay already placed it.
                foreach (var name in targets)
                {
                    if (name.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) &&
                        OperatingSystem.IsWindows())
                    {
                        continue;
                    }

                    var staged = Path.Combine(stagedRoot, name);
                    var live = Path.Combine(GameDirectory, name);
                    await MoveWithRetriesAsync(staged, live, cancellationToken);
                    installed.Add(name);
                }
                // The live mod tree is verified before the new state is written; a failed check
                // goes through the same rollback as a failed move.
                EnsureModpackInstalledAt(GameDirectory);
                WriteState(target);
            }
            catch
            {
                // New content is deleted first so that the backups can be moved back onto free
                // names.
                foreach (var name in installed)
                {
                    var live = Path.Combine(GameDirectory, name);
                    if (Directory.Exists(live))
                    {
                        Directory.Delete(live, true);
                    }
                    else if (File.Exists(live))
                    {
                        File.Delete(live);
                    }
                }
                // Rollback moves every backup entry back. The BepInEx backup is there only when
                // its overlay succeeded, and the overlaid folder was deleted above; a failed
                // overlay has already restored and deleted its own backup.
                foreach (var backup in Directory.EnumerateFileSystemEntries(backupRoot))
                {
                    // A backup entry whose name cannot be taken aborts the rollback with its own
                    // error instead of guessing a destination.
                    var name = Path.GetFileName(backup)
                        ?? throw new InvalidDataException("Une sauvegarde du modpack est invalide.");
                    var live = Path.Combine(GameDirectory, name);
                    if (Directory.Exists(backup))
                    {
                        Directory.Move(backup, live);
                    }
                    else
                    {
                        File.Move(backup, live);
                    }
                }
                throw;
            }
        }
        finally
        {
            if (Directory.Exists(transactionRoot))
            {
                Directory.Delete(transactionRoot, recursive: true);
            }
        }
    }

    private bool IsModpackInstalledAt(string root) =>
        LegacyBepInExValidator.IsValid(root, _platform);

    private void EnsureModpackInstalledAt(string root) =>
        LegacyBepInExValidator.EnsureValid(root, _platform);

    /// <summary>
    /// On Windows, clears the read-only flag on every entry under root and on root itself; other
    /// platforms and a missing root return at once.
    /// </summary>
    private static void ClearReadOnlyAttributes(string root)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(root))
        {
            return;
        }
        // Appending root covers the top folder, which the recursive enumeration does not return.
        foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Append(root))
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            }
            catch (FileNotFoundException)
            {
                // The file disappeared between enumeration and metadata refresh.
            }
            catch (DirectoryNotFoundException)
            {
                // The entry was removed by another process during the update.
            }
        }
    }

    /// <summary>
    /// Retries a move up to 15 times with a 500 ms pause after each failed attempt, about 7.5
    /// seconds in all, because files briefly held by another process raise IOException or
    /// UnauthorizedAccessException. Any other exception, or cancellation during a pause, ends the
    /// retries at once.
    /// </summary>
    private static async Task MoveWithRetriesAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                // The same helper moves files and folders, choosing by what exists at the source.
                if (Directory.Exists(source))
                {
                    Directory.Move(source, destination);
                }
                else
                {
                    File.Move(source, destination);
                }
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            }
        }

        // After the last attempt the most recent failure is attached as the inner exception.
        throw new IOException(
            $"Accès refusé pendant le remplacement de '{source}' vers '{destination}'. Fermez Valheim et vérifiez Windows Security.",
            lastException);
    }

    /// <summary>
    /// Makes liveRoot's files match stagedRoot's in place, comparing relative paths
    /// case-insensitively. Every live file is copied into backupRoot first, then staged files are
    /// copied over, then live files that the stage lacks are deleted, and finally the staged folder
    /// is removed. On failure, files the stage created are deleted, backed-up files are copied
    /// back, the backup folder is removed and the exception is rethrown.
    /// </summary>
    private static async Task OverlayDirectoryWithRollbackAsync(
        string stagedRoot,
        string liveRoot,
        string backupRoot,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(liveRoot);
        Directory.CreateDirectory(backupRoot);
        // Relative paths from both trees are collected before anything changes, so the later steps
        // compare the original live contents with the stage.
        var stagedFiles = Directory.EnumerateFiles(stagedRoot, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(stagedRoot, path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liveFiles = Directory.Exists(liveRoot)
            ? Directory.EnumerateFiles(liveRoot, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(liveRoot, path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tracks which live files have a backup copy, so rollback restores only files that were
        // fully copied.
        var backedUp = new List<string>();

        try
        {
            // The full backup comes before any write, so a failure while copying staged files can
            // still restore every original.
            foreach (var relative in liveFiles)
            {
                var live = Path.Combine(liveRoot, relative);
                var backup = Path.Combine(backupRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                await CopyWithRetriesAsync(live, backup, cancellationToken);
                backedUp.Add(relative);
            }

            foreach (var relative in stagedFiles)
            {
                var source = Path.Combine(stagedRoot, relative);
                var live = Path.Combine(liveRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                await CopyWithRetriesAsync(source, live, cancellationToken);
            }
            // Only files are compared; directories left empty by these deletions are not removed.
            foreach (var stale in liveFiles.Except(stagedFiles, StringComparer.OrdinalIgnoreCase))
            {
                await DeleteWithRetriesAsync(Path.Combine(liveRoot, stale), cancellationToken);
            }
            // The staged folder is removed on success so that UpdateModpackAsync's second pass has
            // nothing left to move for this entry.
            Directory.Delete(stagedRoot, recursive: true);
        }
        catch
        {
            // A staged file without a backup did not exist before the overlay, so it is deleted
            // instead of restored.
            foreach (var relative in stagedFiles)
            {
                var live = Path.Combine(liveRoot, relative);
                if (!backedUp.Contains(relative, StringComparer.OrdinalIgnoreCase) && File.Exists(live))
                {
                    File.Delete(live);
                }
            }
            // Backed-up files are copied back over whatever the overlay wrote, including files it
            // deleted as stale.
            foreach (var relative in backedUp)
            {
                var backup = Path.Combine(backupRoot, relative);
                var live = Path.Combine(liveRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                File.Copy(backup, live, overwrite: true);
            }
            // The backup folder is removed once restored, so the caller's rollback does not move
            // it back over the restored tree.
            if (Directory.Exists(backupRoot))
            {
                Directory.Delete(backupRoot, recursive: true);
            }
            throw;
        }
    }

    /// <summary>
    /// Same retry policy as MoveWithRetriesAsync: 15 attempts, 500 ms apart, with overwrite so a
    /// retry after a partial copy replaces the partial file.
    /// </summary>
    private static async Task CopyWithRetriesAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                File.Copy(source, destination, overwrite: true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            }
        }
        throw new IOException($"Accès refusé pendant la copie de '{source}' vers '{destination}'.", lastException);
    }

    /// <summary>
    /// Same retry policy for deleting a single file.
    /// </summary>
    private static async Task DeleteWithRetriesAsync(string path, CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        for (var attempt = 0; attempt < 15; attempt++)
        {
            try
            {
                File.Delete(path);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lastException = exception;
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            }
        }
        throw new IOException("Accès refusé pendant la suppression de '" + path + "'.", lastException);
    }

    /// <summary>
    /// Returns the path of a validated archive in the cache, reusing or resuming earlier downloads
    /// when possible. The file name is the archive name plus 16 hex characters of the version's
    /// SHA-256, so each version gets its own cache slot. A completed file is reused when its size
    /// matches the HEAD size (or that size is unknown) and it validates; otherwise the download
    /// resumes from the .partial file with a Range request and is validated before it is renamed to
    /// the completed name.
    /// </summary>
    private async Task<string> DownloadAsync(
        Uri url,
        string archiveName,
        string version,
        LegacyArchiveKind kind,
        string stage,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        var cacheRoot = Path.Combine(_metadataRoot, "cache");
        EnsureNoLinksBelowRoot(_metadataRoot, _launcherRoot);
        EnsureNoLinksBelowRoot(cacheRoot, _launcherRoot);
        Directory.CreateDirectory(cacheRoot);
        // Hashing turns any version text into a fixed-length name that is valid on disk, for
        // example "modpack-" plus 16 hex characters plus ".zip"; 16 characters are the first 8
        // bytes of the hash.
        var safeVersion = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(version))).Substring(0, 16);
        var completedPath = Path.Combine(cacheRoot, archiveName + "-" + safeVersion + ".zip");
        var partialPath = completedPath + ".partial";
        EnsureNoLinksBelowRoot(completedPath, _launcherRoot);
        EnsureNoLinksBelowRoot(partialPath, _launcherRoot);

        // A HEAD failure yields null, and a null size skips both the cap and the free-space check
        // below.
        var remoteSize = await GetRemoteSizeAsync(url, cancellationToken);
        if (remoteSize > MaximumArchiveBytes)
        {
            throw new IOException("L'archive distante dépasse la taille maximale autorisée.");
        }
        EnsureFreeSpace(remoteSize);
        // A cached archive whose size disagrees with the server is discarded so a changed file
        // under the same version is fetched again.
        if (File.Exists(completedPath))
        {
            if (remoteSize is null || new FileInfo(completedPath).Length == remoteSize)
            {
                try
                {
                    ValidateArchive(completedPath, kind);
                    return completedPath;
                }
                catch (Exception exception) when (exception is InvalidDataException or ManifestValidationException)
                {
                    File.Delete(completedPath);
                }
            }
            else
            {
                File.Delete(completedPath);
            }
        }

        var existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        // A partial file longer than the remote file cannot be a prefix of it, so it is discarded
        // and the download starts over.
        if (remoteSize.HasValue && existingLength > remoteSize.Value)
        {
            File.Delete(partialPath);
            existingLength = 0;
        }
        // A partial file that already has the full size is promoted without downloading;
        // ExtractAsync validates it before use.
        if (remoteSize.HasValue && existingLength == remoteSize.Value)
        {
            File.Move(partialPath, completedPath, overwrite: true);
            return completedPath;
        }

        // The Range header asks only for bytes after those already on disk, e.g. bytes=1000- when
        // 1,000 bytes are present.
        RangeHeaderValue? range = existingLength > 0 ? new RangeHeaderValue(existingLength, null) : null;
        using var response = await SendAsync(HttpMethod.Get, url, range, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Appending happens only when the server actually answered 206; a 200 means it ignored the
        // range, so the partial file is rewritten from the start and counting restarts at zero.
        var append = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!append)
        {
            existingLength = 0;
        }

        // The expected total prefers the full length from Content-Range, then Content-Length, then
        // the HEAD size; with 1,000 bytes resumed and a Content-Range length of 5,000, progress
        // starts at 20 percent.
        var total = response.Content.Headers.ContentRange?.Length
            ?? response.Content.Headers.ContentLength
            ?? remoteSize;

        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = new FileStream(
            partialPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true))
        {
            var buffer = new byte[1024 * 1024];
            long downloaded = existingLength;
            var speedMeter = new TransferSpeedMeter();
            while (true)
            {
                // Each read is limited to two minutes, so a stalled connection fails with
                // TimeoutException instead of hanging under the infinite client timeout; the
                // partial file is kept for the next resume.
                var read = await source.ReadAsync(buffer, cancellationToken)
                    .AsTask()
                    .WaitAsync(TimeSpan.FromMinutes(2), cancellationToken);
                if (read == 0)
                {
                    break;
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                // The running count includes resumed bytes, so the 4 GiB cap applies to the whole
                // file.
                if (downloaded > MaximumArchiveBytes)
                {
                    throw new IOException("Le téléchargement dépasse la taille maximale autorisée.");
                }
                progress.Report(new OperationProgress(
                    stage,
                    total is > 0 ? downloaded * 100.0 / total.Value : 0,
                    speedMeter.AddBytes(read)));
            }
            await destination.FlushAsync(cancellationToken);
            // A short body leaves the partial file in place, so the next call can resume from
            // where this one stopped.
            if (total.HasValue && downloaded != total.Value)
            {
                throw new IOException($"Téléchargement incomplet : {downloaded}/{total} octets.");
            }
        }

        // An archive that fails validation is deleted, because resuming onto corrupt bytes could
        // never produce a valid file.
        try
        {
            ValidateArchive(partialPath, kind);
        }
        catch
        {
            File.Delete(partialPath);
            throw;
        }
        File.Move(partialPath, completedPath, overwrite: true);
        return completedPath;
    }

    /// <summary>
    /// Validates the whole archive first and then writes each entry under destinationRoot,
    /// resolving names through LegacyArchivePolicy and ManifestPath so no entry lands outside the
    /// root. Progress is reported per processed entry as a share of all entries in the archive.
    /// </summary>
    private static async Task ExtractAsync(
        string archivePath,
        string destinationRoot,
        LegacyArchiveKind kind,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        ValidateArchive(archivePath, kind);
        using var archive = ZipFile.OpenRead(archivePath);
        var processed = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ZIP directory entries are recognized by a trailing slash of either kind.
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var normalized = LegacyArchivePolicy.Validate(entry.FullName, isDirectory, kind);
            // Overlay entries drop their first path segment, so "top/BepInEx/plugins/a.dll" is
            // written as "BepInEx/plugins/a.dll"; the top folder entry itself becomes empty and is
            // skipped.
            if (kind == LegacyArchiveKind.ModpackOverlay)
            {
                var segmentEnd = normalized.IndexOf('/');
                normalized = segmentEnd < 0 ? string.Empty : normalized[(segmentEnd + 1)..];
                if (normalized.Length == 0)
                {
                    continue;
                }
            }
            var destination = ManifestPath.ResolveUnderRoot(destinationRoot, normalized);
            if (isDirectory)
            {
                Directory.CreateDirectory(destination);
                processed++;
                progress.Report(new OperationProgress(
                    kind == LegacyArchiveKind.Game ? "Extraction de Valheim" : "Extraction du modpack",
                    processed * 100.0 / archive.Entries.Count,
                    null));
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var source = entry.Open();
            // Overlay files may replace what the base mod archive already wrote, while other kinds
            // use CreateNew and fail if a file is already there.
            var mode = kind == LegacyArchiveKind.ModpackOverlay ? FileMode.Create : FileMode.CreateNew;
            await using var target = new FileStream(destination, mode, FileAccess.Write, FileShare.None, 1024 * 1024, true);
            await source.CopyToAsync(target, cancellationToken);
            processed++;
            progress.Report(new OperationProgress(
                kind == LegacyArchiveKind.Game ? "Extraction de Valheim" : "Extraction du modpack",
                processed * 100.0 / archive.Entries.Count,
                null));
        }
    }

    /// <summary>
    /// Writes each configuration entry into destinationRoot, keeping existing protected player
    /// configs. A replaced file is first copied into backupRoot at the same relative path, and a
    /// new file is recorded as created. Each file is written to a sibling temporary file and then
    /// moved over the target, so a target never holds a half-written file. On failure, temporary
    /// files and created files are deleted, backups are copied back and the exception is rethrown.
    /// </summary>
    private static async Task MergeConfigArchiveAsync(
        string archivePath,
        string destinationRoot,
        string backupRoot,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var backups = new List<(string Backup, string Original)>();
        var created = new List<string>();
        var temporaryFiles = new List<string>();
        var processed = 0;
        try
        {
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
                var normalized = LegacyArchivePolicy.Validate(entry.FullName, isDirectory, LegacyArchiveKind.ModpackConfig);
                var destination = ManifestPath.ResolveUnderRoot(destinationRoot, normalized);
                // Each destination is checked for links before anything is created or written
                // through it.
                EnsureNoLinksBelowRoot(destination, destinationRoot);
                // A protected entry is skipped only when the player already has that file; when it
                // is missing, the archive's copy is written as a default.
                if (!isDirectory &&
                    LegacyPlayerConfigPreserver.IsProtectedConfigEntry(normalized) &&
                    File.Exists(destination))
                {
                    processed++;
                    progress.Report(new OperationProgress(
                        "Application des configurations",
                        processed * 100.0 / archive.Entries.Count,
                        null));
                    continue;
                }
                if (isDirectory)
                {
                    Directory.CreateDirectory(destination);
                    processed++;
                    progress.Report(new OperationProgress(
                        "Application des configurations",
                        processed * 100.0 / archive.Entries.Count,
                        null));
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // File.Copy without overwrite is enough here because ValidateArchive has already
                // rejected duplicate entries, so each backup path is written at most once.
                if (File.Exists(destination))
                {
                    var backupPath = ManifestPath.ResolveUnderRoot(backupRoot, normalized);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    File.Copy(destination, backupPath);
                    backups.Add((backupPath, destination));
                }
                else
                {
                    created.Add(destination);
                }

                // The temporary name sits next to the target so the move stays on the same volume.
                var temporary = destination + ".ixletra-config-new";
                EnsureNoLinksBelowRoot(temporary, destinationRoot);
                temporaryFiles.Add(temporary);
                await using (var source = entry.Open())
                await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    await source.CopyToAsync(target, cancellationToken);
                }
                // The temporary file is dropped from the cleanup list once it has become the
                // destination.
                File.Move(temporary, destination, overwrite: true);
                temporaryFiles.Remove(temporary);
                processed++;
                progress.Report(new OperationProgress(
                    "Application des configurations",
                    processed * 100.0 / archive.Entries.Count,
                    null));
            }
        }
        catch
        {
            // Cleanup runs in this order: leftover temporary files, then files that did not exist
            // before, then originals copied back from backup.
            foreach (var temporary in temporaryFiles)
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            foreach (var createdPath in created)
            {
                if (File.Exists(createdPath))
                {
                    File.Delete(createdPath);
                }
            }
            foreach (var (backup, original) in backups)
            {
                File.Copy(backup, original, overwrite: true);
            }
            throw;
        }
    }

    /// <summary>
    /// Reads a version marker as plain text and trims it; it is rejected when empty, longer than
    /// 128 characters or containing any control character, so "abc\n" becomes "abc" and a
    /// 200-character body throws.
    /// </summary>
    private async Task<string> GetVersionAsync(Uri url, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, cancellationToken);
        var value = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
        if (value.Length is > 128 or 0 || value.Any(char.IsControl))
        {
            throw new InvalidDataException("Le marqueur de version historique est invalide.");
        }
        return value;
    }

    /// <summary>
    /// AllowConcurrentGameProcesses skips the running-game check entirely; otherwise any process
    /// matching one of the platform's names counts.
    /// </summary>
    private bool IsGameRunning()
    {
        if (AllowConcurrentGameProcesses)
        {
            return false;
        }
        return _platform.GameProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);
    }

    /// <summary>
    /// On non-Windows platforms whose profile names a launch script, the script must exist in the
    /// staged tree and is made executable; a missing script fails the install before anything live
    /// changes.
    /// </summary>
    private void ApplyPlatformFileModes(string stagedRoot)
    {
        if (OperatingSystem.IsWindows() || _platform.LaunchScript is null)
        {
            return;
        }
        var launchScript = Path.Combine(stagedRoot, _platform.LaunchScript);
        if (!File.Exists(launchScript))
        {
            throw new InvalidDataException("Le modpack Linux ne contient pas son script de lancement BepInEx.");
        }
        // The mode grants the owner read, write and execute, and group and others read and
        // execute, the same as octal 755.
        File.SetUnixFileMode(
            launchScript,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Sets the same 755 mode on a single file; on Windows it does nothing.
    /// </summary>
    private static void ApplyExecutableMode(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        File.SetUnixFileMode(
            path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Sends a HEAD request to learn the archive size; a network error or a non-success status
    /// (SendAsync raises HttpRequestException for both) returns null, which lets the download go
    /// ahead without a size.
    /// </summary>
    private async Task<long?> GetRemoteSizeAsync(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Head, url, null, cancellationToken);
            return response.Content.Headers.ContentLength;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the JSON state and both .txt markers, snapshotting their previous bytes first so that
    /// a failure part-way restores all three. The .txt markers are what ReadLocalState reads first,
    /// so they must never disagree with the JSON.
    /// </summary>
    private void WriteState(LegacyReleaseState state)
    {
        Directory.CreateDirectory(_metadataRoot);
        var metadataPath = Path.Combine(_metadataRoot, "legacy-state.json");
        var currentValheim = Path.Combine(_launcherRoot, "valheim_datetime.txt");
        var currentModpack = Path.Combine(_launcherRoot, "modpack_datetime.txt");
        EnsureNoLinksBelowRoot(_metadataRoot, _launcherRoot);
        EnsureNoLinksBelowRoot(metadataPath, _launcherRoot);
        EnsureNoLinksBelowRoot(currentValheim, _launcherRoot);
        EnsureNoLinksBelowRoot(currentModpack, _launcherRoot);
        // A null entry in the snapshot means the file did not exist, so a rollback deletes it
        // instead of writing bytes.
        var previous = new[] { metadataPath, currentValheim, currentModpack }
            .ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
        try
        {
            WriteTextAtomically(metadataPath, JsonSerializer.Serialize(state));
            // Keep the three historic files in lockstep.
            WriteMarkerAtomically(currentValheim, state.ValheimVersion);
            WriteMarkerAtomically(currentModpack, state.ModpackVersion);
        }
        catch
        {
            foreach (var (path, data) in previous)
            {
                if (data is null)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                else
                {
                    File.WriteAllBytes(path, data);
                }
            }
            throw;
        }
    }

    private static void WriteMarkerAtomically(string path, string value)
    {
        WriteTextAtomically(path, value);
    }

    /// <summary>
    /// Writes UTF-8 without a BOM to a uniquely named temporary file and then renames it over the
    /// target, so a reader sees either the old or the new content; the finally block removes the
    /// temporary file if the rename did not happen.
    /// </summary>
    private static void WriteTextAtomically(string path, string value)
    {
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(value);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    // Catch a reparse point before deleting a backup, pre-creating directories,
    // or streaming bytes into the game tree.
    private static void EnsureNoLinksBelowRoot(string path, string root)
    {
        // Rejects a path outside root and any existing link on the way from root down to the path.
        // The trailing separator is trimmed so a root passed as "C:\Game\" or "C:\Game" gives the
        // same relative path.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(normalizedRoot, fullPath);
        // A relative path of ".." or one starting with "../" means the target escapes root.
        if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Un chemin de destination sort du dossier Valheim.");
        }

        // Each prefix is checked in turn, so a link higher up, such as root/a being a link while
        // the path is root/a/b, is caught before anything below it is reached.
        var current = normalizedRoot;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // Entries that exist are tested for the reparse-point attribute, which covers symbolic
            // links and junctions; entries that neither Exists call reports are still asked for a
            // LinkTarget, so a link those checks do not see is rejected as well.
            if (File.Exists(current) || Directory.Exists(current))
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new InvalidDataException($"Le chemin '{current}' est un lien symbolique non autorisé.");
                }
            }
            else if (new FileInfo(current).LinkTarget is not null)
            {
                throw new InvalidDataException($"Le chemin '{current}' est un lien symbolique non autorisé.");
            }
        }
    }

    /// <summary>
    /// HTTPS is accepted for any host; plain HTTP is accepted only when AllowInsecureHttp is set
    /// and the IDN host equals AllowedInsecureHost, compared case-insensitively. Relative URIs and
    /// every other scheme are rejected.
    /// </summary>
    private void ValidateUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri ||
            (uri.Scheme != Uri.UriSchemeHttps &&
             (uri.Scheme != Uri.UriSchemeHttp || !_options.AllowInsecureHttp ||
              !string.Equals(uri.IdnHost, _options.AllowedInsecureHost, StringComparison.OrdinalIgnoreCase))))
        {
            throw new ArgumentException($"L'URL historique '{uri}' n'est pas autorisée.");
        }
    }

    /// <summary>
    /// Sends one request and follows up to five redirects by hand, validating each target and
    /// sending the same Range header on every hop. Responses are read headers-first, so the caller
    /// streams the body and must dispose the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        Uri initialUri,
        RangeHeaderValue? range,
        CancellationToken cancellationToken)
    {
        var uri = initialUri;
        // Redirect counts 0 through 5 allow six requests, so a sixth 3xx reply ends in the error
        // below.
        for (var redirect = 0; redirect <= 5; redirect++)
        {
            ValidateUri(uri);
            using var request = new HttpRequestMessage(method, uri);
            request.Headers.Range = range;
            var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            var statusCode = (int)response.StatusCode;
            // Anything outside 3xx is final: non-success codes throw once the response is disposed,
            // and success is returned to the caller, who must dispose it.
            if (statusCode is < 300 or >= 400)
            {
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                }
                response.EnsureSuccessStatusCode();
                return response;
            }
            var location = response.Headers.Location;
            response.Dispose();
            if (location is null)
            {
                throw new HttpRequestException("Redirection historique sans destination.");
            }
            // A relative Location is resolved against the URI that produced it.
            uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
        }
        throw new HttpRequestException("Trop de redirections pour le téléchargement historique.");
    }

    /// <summary>
    /// Opens the ZIP and rejects it before extraction when it has more than 100,000 entries, an
    /// entry name that LegacyArchivePolicy refuses, two entries that normalize to the same name
    /// (compared case-insensitively), a symbolic-link entry, or a total uncompressed size over the
    /// limit for its kind.
    /// </summary>
    private static void ValidateArchive(string archivePath, LegacyArchiveKind kind)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > 100_000)
        {
            throw new InvalidDataException("L'archive contient trop d'entrées.");
        }

        long expanded = 0;
        // Configuration archives may expand to 256 MiB; game and mod archives to 16 GiB.
        var maximumExpanded = kind == LegacyArchiveKind.ModpackConfig
            ? 256L * 1024 * 1024
            : MaximumExpandedBytes;
        var canonicalEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var normalized = LegacyArchivePolicy.Validate(entry.FullName, isDirectory, kind);
            // Case-insensitive duplicates such as "a.txt" and "A.TXT" would overwrite each other
            // on Windows, so both are refused.
            if (!canonicalEntries.Add(normalized))
            {
                throw new InvalidDataException($"L'entrée ZIP '{normalized}' apparaît plusieurs fois.");
            }

            // The high 16 bits of ExternalAttributes carry the Unix file mode for archives made on
            // Unix, and a file-type field of 0xA000 marks a symbolic link in that mode.
            var isSymbolicLink = ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000;
            if (isSymbolicLink)
            {
                throw new InvalidDataException($"Le lien symbolique ZIP '{entry.FullName}' est interdit.");
            }

            // checked turns an overflow of the running total into an OverflowException instead of
            // wrapping to a small value that would pass the limit.
            expanded = checked(expanded + entry.Length);
            if (expanded > maximumExpanded)
            {
                throw new InvalidDataException("La taille décompressée dépasse la limite autorisée.");
            }
        }
    }

    /// <summary>
    /// Requires the archive size plus 2 GiB of headroom on the launcher root's drive; for a 3 GiB
    /// archive that is 5 GiB, reported as "5.0 Go". An unknown size or a path without a root skips
    /// the check.
    /// </summary>
    private void EnsureFreeSpace(long? archiveSize)
    {
        if (!archiveSize.HasValue)
        {
            return;
        }
        var root = Path.GetPathRoot(_launcherRoot);
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }
        var requiredBytes = archiveSize.Value + 2L * 1024 * 1024 * 1024;
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException($"Espace disque insuffisant. Au moins {requiredBytes / (1024.0 * 1024 * 1024):0.0} Go sont requis.");
        }
    }

    /// <summary>
    /// Disposing the installer disposes its HttpClient, after which SendAsync can no longer be
    /// used.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
