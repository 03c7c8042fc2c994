/*
 * Checks the backend for a newer client release and updates the running client across two
 * processes. StartOnlineUpdateAsync tries the incremental package and then the full one, whichever
 * are configured. For each, it downloads the package up to a size cap, checks its SHA-256,
 * extracts it with path checks and verifies it. It then starts the extracted executable with the
 * apply flag, this process's id, the package and install folders and the fallback links. In that
 * process IsApplyMode is true, and ApplyPreparedUpdate waits for the old client, copies the files
 * into place and restarts it. If that fails, an incremental apply retries with the full package,
 * and otherwise the download link is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnetia.Network.LegendPlatform;

public static class ClientUpdateService
{
    /// <summary>
    /// The cap is 300 MiB (314,572,800 bytes). It is checked against the declared Content-Length
    /// and again against the bytes actually read.
    /// </summary>
    private const long MaxPackageBytes = 300L * 1024 * 1024;
    private const string ApplyArgument = "--apply-update";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version. This is the value the backend's latest
    /// version must exceed for an update to be offered.
    /// </summary>
    private static readonly Version Current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
    /// <summary>
    /// Used only for package downloads, with any system proxy bypassed; update metadata goes
    /// through BackendApi.Client instead. The 30-minute timeout leaves room for packages near the
    /// size cap.
    /// </summary>
    private static readonly HttpClient DownloadClient = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    public static string CurrentVersion => Current.ToString(3);

    /// <summary>
    /// Asks the backend for the newest release; an update is available only when its version
    /// parses and is newer than the running one. The links, hashes and notes are passed on as
    /// given, with missing incremental fields as empty strings.
    /// </summary>
    public static async Task<ClientUpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var info = await BackendApi.Client.GetFromJsonAsync<ClientUpdateInfo>("api/client/update", cancellationToken)
            ?? throw new InvalidOperationException("更新服务器返回了无效数据。");
        // An unparsable version means no update rather than an error. A version equal to the
        // running one is not an update either.
        var available = TryParseVersion(info.LatestVersion, out var latest) && latest > Current;
        return new ClientUpdateResult(available, info.LatestVersion, info.PackageUrl, info.PackageSha256,
            info.DownloadUrl, info.ReleaseNotes, info.IncrementalPackageUrl ?? string.Empty,
            info.IncrementalPackageSha256 ?? string.Empty);
    }

    public static bool CanUpdateOnline(ClientUpdateResult update)
        => update.HasIncrementalPackage || update.HasFullPackage;

    /// <summary>
    /// Returns as soon as one candidate's helper process has started. The helper waits at most 60
    /// seconds for this process to exit, so the caller must shut down promptly after this returns.
    /// </summary>
    public static async Task StartOnlineUpdateAsync(ClientUpdateResult update, IProgress<ClientUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!update.HasIncrementalPackage && !update.HasFullPackage)
        {
            throw new InvalidOperationException("后台尚未配置有效的在线更新包或 SHA-256 校验值。");
        }

        // Adding a new GUID to each run keeps folders unique, so reruns never reuse an archive
        // path. The download opens its file with FileMode.CreateNew, which relies on that.
        var updateRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalnetia.Network", "Updates", $"{update.LatestVersion}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(updateRoot);

        var candidates = new List<UpdatePackageCandidate>(2);
        if (update.HasIncrementalPackage)
        {
            candidates.Add(new UpdatePackageCandidate("增量包", update.IncrementalPackageUrl, update.IncrementalPackageSha256));
        }
        if (update.HasFullPackage)
        {
            candidates.Add(new UpdatePackageCandidate("完整包", update.PackageUrl, update.PackageSha256));
        }

        Exception? lastFailure = null;
        for (var index = 0; index < candidates.Count; index++)
        {
            // Cancellation is checked between candidates as well as inside the download and the
            // hashing.
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = candidates[index];
            var attemptRoot = Path.Combine(updateRoot, index == 0 ? "incremental" : "full");
            var archivePath = Path.Combine(attemptRoot, "client-update.zip");
            var extractedPath = Path.Combine(attemptRoot, "package");

            try
            {
                Directory.CreateDirectory(attemptRoot);
                // Only absolute http or https links are accepted. Any other link fails this
                // candidate, and the loop moves on to the next one if there is one.
                if (!TryGetHttpUri(candidate.Url, out var packageUri))
                {
                    throw new InvalidOperationException(candidate.Name + "地址无效。");
                }

                ReportStatus(progress, "正在准备" + candidate.Name + "...");
                await DownloadPackageAsync(packageUri!, archivePath, candidate.Name, progress, cancellationToken);
                ReportStatus(progress, "正在校验" + candidate.Name + "...");
                // The archive hash is checked before anything is extracted, so unverified archives
                // are never unpacked.
                if (!await HasExpectedHashAsync(archivePath, candidate.Sha256, cancellationToken))
                {
                    throw new InvalidOperationException(candidate.Name + "校验失败，文件可能已损坏或被篡改。");
                }

                ReportStatus(progress, "正在解压" + candidate.Name + "...");
                ExtractPackageSafely(archivePath, extractedPath);
                ReportStatus(progress, "正在验证" + candidate.Name + "签名...");
                var integrity = ClientIntegrityVerifier.VerifyDirectory(extractedPath);
                if (!integrity.Success)
                {
                    throw new InvalidOperationException(candidate.Name + "安全校验失败：" + integrity.Message);
                }
                // The apply step runs from the new package's own executable, so the copying is
                // done by the updated code.
                var updater = Path.Combine(extractedPath, "Jalnetia.Network.LegendPlatform.exe");
                if (!File.Exists(updater))
                {
                    throw new InvalidOperationException(candidate.Name + "中缺少客户端主程序。");
                }

                ReportStatus(progress, "正在启动" + candidate.Name + "更新...");
                var startInfo = new ProcessStartInfo
                {
                    FileName = updater,
                    WorkingDirectory = extractedPath,
                    UseShellExecute = true
                };
                // The order must match ApplyPreparedUpdate: 1 is the parent pid, 2 the package
                // folder, 3 the install folder, 4 the download link, 5 and 6 the full package link
                // and hash, and 7 the candidate name. That name decides whether a full-package
                // retry is allowed.
                startInfo.ArgumentList.Add(ApplyArgument);
                startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
                startInfo.ArgumentList.Add(extractedPath);
                startInfo.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                startInfo.ArgumentList.Add(update.DownloadUrl);
                startInfo.ArgumentList.Add(update.PackageUrl);
                startInfo.ArgumentList.Add(update.PackageSha256);
                startInfo.ArgumentList.Add(candidate.Name);
                if (Process.Start(startInfo) is null)
                {
                    throw new InvalidOperationException("无法启动" + candidate.Name + "更新程序。");
                }
                // The extracted folder is deliberately kept, because the helper process copies
                // files out of it.
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancellation deletes every attempt's files and is rethrown unchanged. It is
                // not turned into a switch to the next candidate.
                try { Directory.Delete(updateRoot, recursive: true); } catch { }
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastFailure = ex;
                // A failure on the last candidate ends the loop. An earlier failure is reported,
                // and only that attempt's folder is removed before the full package is tried.
                if (index + 1 >= candidates.Count)
                {
                    break;
                }

                ReportStatus(progress, candidate.Name + "失败，正在切换完整包...\n" + ex.Message);
                try { Directory.Delete(attemptRoot, recursive: true); } catch { }
            }
        }

        try { Directory.Delete(updateRoot, recursive: true); } catch { }
        // The last candidate's exception is kept as the inner exception.
        throw new InvalidOperationException("增量包和完整包均无法完成更新。", lastFailure);
    }

    /// <summary>
    /// A status-only report has zero bytes, a null total and zero speed. FormatProgressText turns
    /// that into empty text.
    /// </summary>
    private static void ReportStatus(IProgress<ClientUpdateProgress>? progress, string status)
        => progress?.Report(new ClientUpdateProgress(status, 0, null, 0, "完整包"));

    public static string FormatProgressText(ClientUpdateProgress progress)
    {
        // Empty text for status-only reports keeps download figures off the screen between phases.
        if (progress.BytesReceived <= 0 && progress.TotalBytes is null && progress.BytesPerSecond <= 0)
        {
            return string.Empty;
        }

        var received = FormatMegabytes(progress.BytesReceived);
        // An unknown or zero total prints as "?". For example, 5,242,880 bytes received with no
        // Content-Length gives "5.0M/?M".
        var total = progress.TotalBytes is { } totalBytes && totalBytes > 0
            ? FormatMegabytes(totalBytes)
            : "?";
        var speed = FormatMegabytes(progress.BytesPerSecond);
        return $"下载速度：{speed}M/s    {received}M/{total}M";
    }

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal with invariant formatting. For example, 1,572,864
    /// bytes gives "1.5".
    /// </summary>
    private static string FormatMegabytes(double bytes)
        => (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Needs the flag plus at least the pid, package folder, install folder and download link. The
    /// flag is matched without regard to case.
    /// </summary>
    public static bool IsApplyMode(IReadOnlyList<string> args)
        => args.Count >= 5 && string.Equals(args[0], ApplyArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs in the helper process. Any failure ends in a warning dialog followed by opening the
    /// download link, unless an incremental apply is rescued by a full-package retry.
    /// </summary>
    public static void ApplyPreparedUpdate(IReadOnlyList<string> args)
    {
        // The trailing arguments are optional and default to empty strings.
        var downloadUrl = args.Count >= 5 ? args[4] : string.Empty;
        var packageUrl = args.Count >= 6 ? args[5] : string.Empty;
        var packageSha256 = args.Count >= 7 ? args[6] : string.Empty;
        var packageType = args.Count >= 8 ? args[7] : string.Empty;
        // Stays empty if a failure happens before the install folder is read, and in that case
        // TryApplyFallbackPackage refuses to run.
        var target = string.Empty;
        Exception? fallbackError = null;

        try
        {
            if (!int.TryParse(args[1], out var parentProcessId))
            {
                throw new InvalidOperationException("更新参数中的进程编号无效。");
            }

            var packageRoot = Path.GetFullPath(args[2]);
            target = Path.GetFullPath(args[3]);
            if (!File.Exists(Path.Combine(packageRoot, "Jalnetia.Network.LegendPlatform.exe")))
            {
                throw new InvalidOperationException("更新源目录缺少客户端主程序。");
            }

            try
            {
                // GetProcessById throws ArgumentException when the old client has already exited,
                // and the empty catch treats that as done. A live process gets 60 seconds to exit
                // so that its files are released.
                using var parent = Process.GetProcessById(parentProcessId);
                if (!parent.WaitForExit(60_000))
                {
                    throw new InvalidOperationException("旧客户端未能及时退出。");
                }
            }
            catch (ArgumentException)
            {
            }

            CopyUpdateFiles(packageRoot, target);

            var executable = Path.Combine(target, "Jalnetia.Network.LegendPlatform.exe");
            if (Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    WorkingDirectory = target,
                    UseShellExecute = true
                }) is null)
            {
                throw new InvalidOperationException("更新完成，但无法重新启动客户端。");
            }
        }
        catch (Exception ex)
        {
            // Only a failed incremental apply gets a full-package retry. Otherwise fallbackError
            // stays null and the dialog shows just the original error.
            if (string.Equals(packageType, "增量包", StringComparison.Ordinal) &&
                TryApplyFallbackPackage(packageUrl, packageSha256, target, out fallbackError))
            {
                return;
            }

            var message = fallbackError is null
                ? ex.Message
                : ex.Message + "\n完整包回退也失败：" + fallbackError.Message;
            PlatformDialog.Show(
                "在线更新失败，将尝试打开备用更新链接。\n\n" + message,
                "客户端更新",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            OpenFallbackUrl(downloadUrl);
        }
    }

    /// <summary>
    /// Opens the link with the shell's default handler. For an empty or non-http(s) value it opens
    /// nothing and returns false.
    /// </summary>
    public static bool OpenFallbackUrl(string value)
    {
        if (!TryGetHttpUri(value, out var uri))
        {
            return false;
        }

        Process.Start(new ProcessStartInfo(uri!.AbsoluteUri)
        {
            UseShellExecute = true
        });
        return true;
    }

    /// <summary>
    /// The synchronous full-package path for the helper. It follows the same download, hash,
    /// extraction and verification steps as the online path, then copies into target and restarts
    /// the client. The temporary folder is deleted either way, and failures are returned through
    /// error instead of being thrown.
    /// </summary>
    private static bool TryApplyFallbackPackage(string packageUrl, string packageSha256, string target, out Exception? error)
    {
        error = null;
        try
        {
            // The hash must be 64 hex digits once whitespace and dashes are removed.
            if (!TryGetHttpUri(packageUrl, out var uri) || !IsValidSha256(packageSha256))
            {
                throw new InvalidOperationException("后台没有配置有效的完整包回退地址或 SHA-256 校验值。");
            }
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new InvalidOperationException("完整包回退缺少客户端安装目录。");
            }

            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Jalnetia.Network", "Updates", $"fallback-{Guid.NewGuid():N}");
            var archive = Path.Combine(root, "client-update.zip");
            var extracted = Path.Combine(root, "package");
            Directory.CreateDirectory(root);
            try
            {
                // Blocks on the async download because this path is synchronous. It reports no
                // progress and cannot be cancelled.
                DownloadPackageAsync(uri!, archive, "完整包", null, CancellationToken.None).GetAwaiter().GetResult();
                if (!HasExpectedHashAsync(archive, packageSha256, CancellationToken.None).GetAwaiter().GetResult())
                {
                    throw new InvalidOperationException("完整包校验失败。");
                }
                ExtractPackageSafely(archive, extracted);
                var integrity = ClientIntegrityVerifier.VerifyDirectory(extracted);
                if (!integrity.Success)
                {
                    throw new InvalidOperationException("完整包安全校验失败：" + integrity.Message);
                }
                if (!File.Exists(Path.Combine(extracted, "Jalnetia.Network.LegendPlatform.exe")))
                {
                    throw new InvalidOperationException("完整包中缺少客户端主程序。");
                }
                CopyUpdateFiles(extracted, target);
                var executable = Path.Combine(target, "Jalnetia.Network.LegendPlatform.exe");
                if (Process.Start(new ProcessStartInfo
                    {
                        FileName = executable,
                        WorkingDirectory = target,
                        UseShellExecute = true
                    }) is null)
                {
                    throw new InvalidOperationException("完整包回退完成，但无法重新启动客户端。");
                }
                return true;
            }
            finally
            {
                try { Directory.Delete(root, recursive: true); } catch { }
            }
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }

    internal static async Task DownloadPackageAsync(Uri uri, string destination, string packageType, IProgress<ClientUpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Reading only the headers first lets the size be rejected before the body is streamed.
        using var response = await DownloadClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared size over the cap fails early. A missing Content-Length is still covered by
        // the running count in the loop.
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength > MaxPackageBytes)
        {
            throw new InvalidOperationException("在线更新包超过 300MB 限制。");
        }
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long total = 0;
        var startedAt = Stopwatch.GetTimestamp();
        var lastReportAt = startedAt;
        progress?.Report(new ClientUpdateProgress(
            "正在下载" + packageType + "...",
            0,
            response.Content.Headers.ContentLength,
            0,
            packageType));
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            // The check comes before the write, so the file on disk never exceeds the cap.
            if (total > MaxPackageBytes)
            {
                throw new InvalidOperationException("在线更新包超过 300MB 限制。");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            var now = Stopwatch.GetTimestamp();
            // Reports at most once per 100 ms, using the average speed since the start. For
            // example, 10,485,760 bytes after 4 seconds is 2,621,440 bytes per second, shown as
            // "2.5M/s".
            if (GetElapsedTime(lastReportAt, now) >= TimeSpan.FromMilliseconds(100))
            {
                var elapsed = GetElapsedTime(startedAt, now);
                var speed = elapsed.TotalSeconds > 0 ? total / elapsed.TotalSeconds : 0;
                progress?.Report(new ClientUpdateProgress(
                    "正在下载" + packageType + "...",
                    total,
                    response.Content.Headers.ContentLength,
                    speed,
                    packageType));
                lastReportAt = now;
            }
        }
        var finalElapsed = GetElapsedTime(startedAt, Stopwatch.GetTimestamp());
        var finalSpeed = finalElapsed.TotalSeconds > 0 ? total / finalElapsed.TotalSeconds : 0;
        // A final report is always sent, even if the last chunk fell inside the throttle window.
        progress?.Report(new ClientUpdateProgress(
            packageType + "下载完成。",
            total,
            response.Content.Headers.ContentLength,
            finalSpeed,
            packageType));
    }

    internal static async Task<bool> HasExpectedHashAsync(string path, string expected, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha256 = SHA256.Create();
        // ToHexString gives uppercase hex, so the comparison ignores case. The expected value has
        // its whitespace and dashes stripped first.
        var actual = Convert.ToHexString(await sha256.ComputeHashAsync(stream, cancellationToken));
        return actual.Equals(NormalizeSha256(expected), StringComparison.OrdinalIgnoreCase);
    }

    internal static void ExtractPackageSafely(string archivePath, string destination)
    {
        Directory.CreateDirectory(destination);
        // The trailing separator stops a sibling such as "package2" from passing the prefix test
        // meant for "package".
        var destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            // GetFullPath resolves ".." segments first, so entries that would land outside the
            // destination fail the prefix test.
            var entryPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("更新包包含不安全的文件路径。");
            }

            // An entry with an empty Name is a directory entry.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(entryPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
            entry.ExtractToFile(entryPath, overwrite: true);
        }
    }

    private static void CopyUpdateFiles(string source, string target)
    {
        var sourceRoot = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, file);
            // backend-url.txt at the package root and everything under Data are skipped, so the
            // installed copies of them are kept.
            if (relative.Equals("backend-url.txt", StringComparison.OrdinalIgnoreCase) ||
                relative.Equals("Data", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith($"Data{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            CopyFileWithRetry(file, destination);
        }
    }

    private static void CopyFileWithRetry(string source, string destination)
    {
        // Makes up to 20 attempts 250 ms apart, about 5 seconds in all, to wait out files still
        // locked by the exiting client. If the destination already has identical content, the copy
        // counts as done. On the 20th attempt the exception filters no longer match, so its error
        // propagates.
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            try
            {
                File.Copy(source, destination, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                if (FilesHaveSameContent(source, destination)) return;
                Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException) when (attempt < 20)
            {
                if (FilesHaveSameContent(source, destination)) return;
                Thread.Sleep(250);
            }
        }
        File.Copy(source, destination, overwrite: true);
    }

    private static bool FilesHaveSameContent(string source, string destination)
    {
        // Different lengths settle it without reading either file.
        if (!File.Exists(destination)) return false;
        var sourceInfo = new FileInfo(source);
        var destinationInfo = new FileInfo(destination);
        if (sourceInfo.Length != destinationInfo.Length) return false;
        try
        {
            using var sourceStream = File.OpenRead(source);
            using var destinationStream = File.OpenRead(destination);
            using var sourceHash = SHA256.Create();
            using var destinationHash = SHA256.Create();
            // Compares whole-file hashes. A read error counts as a mismatch, so the copy is
            // retried.
            return sourceHash.ComputeHash(sourceStream).AsSpan()
                .SequenceEqual(destinationHash.ComputeHash(destinationStream));
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static TimeSpan GetElapsedTime(long startTimestamp, long endTimestamp)
        => TimeSpan.FromSeconds((endTimestamp - startTimestamp) / (double)Stopwatch.Frequency);

    /// <summary>
    /// Trims whitespace and a leading v or V, e.g. " v2.1.0" parses as 2.1.0. A null value becomes
    /// empty and fails to parse.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
        => Version.TryParse(value?.Trim().TrimStart('v', 'V') ?? string.Empty, out version!);

    internal static bool TryGetHttpUri(string? value, out Uri? uri)
    {
        var parsed = Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme is "http" or "https";
        if (parsed) return true;

        uri = null;
        return false;
    }

    private static bool IsValidSha256(string? value)
    {
        var normalized = NormalizeSha256(value!);
        // Exactly 64 hex digits, which is the length of a SHA-256 digest in hex.
        return normalized.Length == 64 && normalized.All(Uri.IsHexDigit);
    }

    private static string NormalizeSha256(string value)
        => new(value.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());

    /// <summary>
    /// Name appears in status messages and is passed on as the package type.
    /// </summary>
    private sealed record UpdatePackageCandidate(string Name, string Url, string Sha256);
}
