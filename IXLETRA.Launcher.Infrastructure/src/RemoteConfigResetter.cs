/*
 * Downloads a UI configuration file over HTTPS into a uniquely named temporary file beside the
 * destination, capping its size and reporting progress and speed for each chunk. It then checks
 * the text for required markers and moves the file over the destination. The destination is
 * replaced only when both the download and the validation succeed; in every case the finally block
 * removes the temporary file if it is still there.
 */
using System.Net.Http;
using System.Text;
using System.IO;

namespace IXLETRA.Launcher.Infrastructure;

public static class RemoteConfigResetter
{
    /// <summary>
    /// 2 MiB, that is 2,097,152 bytes, checked against the announced length and again against the
    /// bytes actually read.
    /// </summary>
    private const int MaximumConfigBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so a binary or mis-encoded
    /// download fails before the move.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    public static async Task ReplaceMinimalUiAsync(
        HttpClient httpClient,
        Uri sourceUrl,
        string destinationPath,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!sourceUrl.IsAbsoluteUri || sourceUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("L’URL MinimalUI doit utiliser HTTPS.", nameof(sourceUrl));
        }

        // ResponseHeadersRead lets the size header be checked before the body is read.
        using var response = await httpClient.GetAsync(
            sourceUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length skips this check, and the per-chunk count below still enforces
        // the limit.
        if (response.Content.Headers.ContentLength > MaximumConfigBytes)
        {
            throw new IOException("Le fichier MinimalUI distant dépasse la taille maximale autorisée.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)
            ?? throw new ArgumentException("Le chemin MinimalUI local est invalide.", nameof(destinationPath)));
        // A new GUID on each call keeps concurrent resets from sharing a temporary file, and
        // CreateNew refuses to reuse an existing one.
        var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.ixletra-reset";
        try
        {
            // Both streams close at the end of this block, before the file is read back; the
            // writer holds FileShare.None, so reading it earlier would fail.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 64 * 1024,
                             useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                var total = 0;
                var announcedSize = response.Content.Headers.ContentLength;
                var speedMeter = new TransferSpeedMeter();
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    total += read;
                    if (total > MaximumConfigBytes)
                    {
                        throw new IOException("Le fichier MinimalUI distant dépasse la taille maximale autorisée.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Percentage stays 0 when the server announces no size.
                    progress.Report(new OperationProgress(
                        "Téléchargement de la configuration MinimalUI",
                        announcedSize is > 0 ? total * 100d / announcedSize.Value : 0,
                        speedMeter.AddBytes(read)));
                }
            }

            // Missing markers or invalid UTF-8 throw here, before the destination is touched.
            var contents = await File.ReadAllTextAsync(temporaryPath, StrictUtf8, cancellationToken);
            if (!contents.Contains("Plugin GUID: Azumatt.MinimalUI", StringComparison.Ordinal) ||
                !contents.Contains("[1 - General]", StringComparison.Ordinal) ||
                !contents.Contains("[4 - Positions]", StringComparison.Ordinal) ||
                !contents.Contains("[4.5 - Scales]", StringComparison.Ordinal) ||
                !contents.Contains("Inventory Position =", StringComparison.Ordinal) ||
                !contents.Contains("Health Bar Position =", StringComparison.Ordinal) ||
                !contents.Contains("Inventory Scale =", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Le fichier MinimalUI distant n’est pas valide.");
            }

            // This is the last cancellation point; once the move starts, the replacement goes
            // through.
            cancellationToken.ThrowIfCancellationRequested();
            // After a successful move the temporary path no longer exists, so the cleanup below
            // finds nothing to delete.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the exception that caused the
            // failure.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
