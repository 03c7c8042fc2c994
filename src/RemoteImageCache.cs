/*
 * Keeps downloaded images as files in a folder under the local application data directory, each
 * named by the SHA-256 hash of its URL. GetCachedPath only looks files up, while QueueDownload
 * starts a fire-and-forget fetch, and PendingDownloads holds at most one in-flight task per URL.
 * Each download streams into its own temporary file and is moved onto the final name only when it
 * is complete and within the size limit, so lookups see whole files. The first call to either
 * public method starts one background cleanup that removes old files, trims the folder to its size
 * cap and deletes stale temporaries.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Jalnetia.Network.LegendPlatform;

/// <summary>
/// Caches remote image URLs on the local profile volume.
/// </summary>
internal static class RemoteImageCache
{
    /// <summary>
    /// Per-image limit of 15 MiB (15,728,640 bytes), checked against both Content-Length and the
    /// bytes actually read.
    /// </summary>
    private const long MaxImageBytes = 15L * 1024 * 1024;
    /// <summary>
    /// Cleanup trims the folder down to this total of 256 MiB. The age limit below is measured by
    /// last write time.
    /// </summary>
    private const long MaxCacheBytes = 256L * 1024 * 1024;
    private static readonly TimeSpan MaxCacheAge = TimeSpan.FromDays(90);
    /// <summary>
    /// Maps a URL to its running download, so repeated queue calls share one task. Ordinal
    /// comparison means URLs that differ only by case get separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> PendingDownloads = new(StringComparer.Ordinal);
    /// <summary>
    /// One client is shared by all downloads. It bypasses any proxy, decompresses gzip and deflate
    /// bodies, and abandons a request after 30 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Stays 0 until the first public call flips it to 1 in StartCleanupOnce.
    /// </summary>
    private static int _cleanupStarted;

    private static string CacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Jalnetia.Network",
        "ImageCache");

    /// <summary>
    /// Returns the path only for an existing, non-empty file. Any exception, such as a null url
    /// failing in the hash step, also yields null.
    /// </summary>
    public static string? GetCachedPath(string url)
    {
        StartCleanupOnce();

        try
        {
            var path = GetCachePath(url);
            var file = new FileInfo(path);
            if (!file.Exists || file.Length == 0)
            {
                return null;
            }

            // Mark the file as recently used for capacity trimming.
            try { file.LastAccessTimeUtc = DateTime.UtcNow; } catch { }
            return path;
        }
        catch
        {
            return null;
        }
    }

    public static void QueueDownload(string url)
    {
        StartCleanupOnce();
        // GetOrAdd returns the existing task for a URL that is already downloading, so a second
        // call adds no work.
        var download = PendingDownloads.GetOrAdd(url, CacheAndReleaseAsync);
        // A download that finished inside GetOrAdd released its entry before it was stored.
        if (download.IsCompleted)
        {
            // Removing by key and value together drops only this exact task and leaves a newer
            // download for the same URL in place.
            PendingDownloads.TryRemove(new KeyValuePair<string, Task>(url, download));
        }
    }

    /// <summary>
    /// Swallows every failure, and the finally releases the URL either way so a later QueueDownload
    /// can try again.
    /// </summary>
    private static async Task CacheAndReleaseAsync(string url)
    {
        try
        {
            await DownloadAsync(url).ConfigureAwait(false);
        }
        catch
        {
            // Image downloads can fail when offline. Failed URLs are released
            // so they can be retried later.
        }
        finally
        {
            PendingDownloads.TryRemove(url, out _);
        }
    }

    private static async Task DownloadAsync(string url)
    {
        // An existing non-empty file means an earlier download already finished, so no request is
        // made.
        var path = GetCachePath(url);
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return;
        }

        Directory.CreateDirectory(CacheDirectory);
        // A random suffix gives each attempt its own temporary file, so concurrent attempts never
        // share one and CreateNew does not clash.
        var temporary = $"{path}.{Guid.NewGuid():N}.download";

        try
        {
            // ResponseHeadersRead lets the size be checked from the headers before the body is
            // read.
            using var response = await Client.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length skips this test, but the read loop below still enforces the
            // limit.
            if (response.Content.Headers.ContentLength is > MaxImageBytes)
            {
                return;
            }

            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var destination = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);

            var buffer = new byte[81920];
            var total = 0L;
            int read;
            while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                total += read;
                // For example, a 16 MiB body stops once the running total passes 15 MiB, and
                // nothing is moved into place. The using-declared streams are disposed on leaving
                // the try block, before the finally deletes the partial file.
                if (total > MaxImageBytes)
                {
                    return;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            }

            await destination.FlushAsync().ConfigureAwait(false);
            // The stream is closed explicitly so the move can rename the file; the later using
            // disposal then does nothing.
            await destination.DisposeAsync().ConfigureAwait(false);

            // An empty body is never published, which matches the zero-length checks that treat
            // such files as absent.
            if (total > 0)
            {
                File.Move(temporary, path, overwrite: true);
            }
        }
        finally
        {
            if (File.Exists(temporary))
            {
                try { File.Delete(temporary); } catch { }
            }
        }
    }

    private static string GetCachePath(string url)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
        var extension = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()
            : string.Empty;

        if (extension is not (".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp"))
        {
            extension = ".img";
        }

        return Path.Combine(CacheDirectory, hash + extension);
    }

    private static void StartCleanupOnce()
    {
        // Exchange returns the previous value, so only the first caller in the process sees 0.
        // That caller starts cleanup on the thread pool without awaiting it.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) == 0)
        {
            _ = Task.Run(Cleanup);
        }
    }

    private static void Cleanup()
    {
        try
        {
            var directory = new DirectoryInfo(CacheDirectory);
            if (!directory.Exists)
            {
                return;
            }

            // The first pass deletes finished files whose last write is older than 90 days. ToList
            // snapshots the listing before any deletion.
            var cutoff = DateTime.UtcNow - MaxCacheAge;
            foreach (var file in directory
                         .EnumerateFiles()
                         .Where(file => !file.Name.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(file => file.LastAccessTimeUtc)
                         .ToList()
                         .Where(file => file.LastWriteTimeUtc < cutoff))
            {
                TryDelete(file);
            }

            // The second pass re-lists the survivors, least recently accessed first, and deletes
            // until the total is at most 256 MiB; e.g. 300 MiB of files loses its oldest-read
            // entries until at least 44 MiB is gone. A failed delete leaves the total unchanged.
            var files = directory
                .EnumerateFiles()
                .Where(file => !file.Name.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file.LastAccessTimeUtc)
                .ToList();
            var total = files.Sum(file => file.Length);

            foreach (var file in files)
            {
                if (total <= MaxCacheBytes)
                {
                    break;
                }

                var length = file.Length;
                if (TryDelete(file))
                {
                    total -= length;
                }
            }

            // Remove orphan partial downloads left by a crash.
            foreach (var file in directory.EnumerateFiles("*.download"))
            {
                // Only temporaries untouched for over an hour are removed, so downloads still
                // being written stay.
                if (file.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1))
                {
                    TryDelete(file);
                }
            }
        }
        catch
        {
            // Cache cleanup is opportunistic and must never interrupt a game.
        }
    }

    /// <summary>
    /// Reports failure instead of throwing, so a locked or vanished file does not stop the cleanup
    /// passes.
    /// </summary>
    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
