/*
 * Keeps the client's catalog data in a JSON file and installs and starts game launcher packages.
 * PlatformDataStore.Load reads the file. RefreshAsync merges the backend catalog into a
 * PlatformData in place and then calls Save, which writes through a temp file.
 * GameLauncher.StartAsync claims the package Id in a shared concurrent dictionary. It calls
 * InstallAsync only when the recorded hash differs from the package's, then starts the executable.
 * The Id is released when that process exits, or at once if anything before a successful start
 * fails.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WinFormsApplication = System.Windows.Forms.Application;
using System.Windows.Media.Effects;

namespace Jalnetia.Network.LegendPlatform
{
    /// <summary>
    /// The client's stored data, Data/platform-data.json beside the exe, and its refresh from the
    /// backend's public catalog.
    /// </summary>
    public static class PlatformDataStore
    {
        /// <summary>
        /// WriteIndented only shapes Save's output; Load reads indented or compact JSON alike.
        /// </summary>
        private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

        /// <summary>
        /// Built from the exe's folder on each access, so it does not depend on the working
        /// directory.
        /// </summary>
        internal static string DataFile => Path.Combine(AppContext.BaseDirectory, "Data", "platform-data.json");

        /// <summary>
        /// A missing or unreadable file gives a new PlatformData.
        /// </summary>
        public static PlatformData Load()
        {
            try
            {
                // A file holding JSON null deserializes to null and also yields a fresh
                // PlatformData.
                if (File.Exists(DataFile))
                    return JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(DataFile), FileOptions) ?? new PlatformData();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
            // Only I/O, permission and JSON errors reach this fallback; any other exception
            // propagates to the caller.
            return new PlatformData();
        }

        /// <summary>
        /// Writes a temp file and moves it over the target; write failures are ignored and the
        /// next refresh tries again.
        /// </summary>
        public static void Save(PlatformData data)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataFile)!);
                // Writing the full JSON to a sibling file first means a failed write leaves the
                // previous data file in place.
                var temp = DataFile + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(data, FileOptions));
                File.Move(temp, DataFile, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Copies each public setting to the AppSettings property of the same name and updates,
        /// adds and removes games by Id, then saves. Returns false and changes nothing when the
        /// catalog cannot be fetched.
        /// </summary>
        public static async Task<bool> RefreshAsync(PlatformData data)
        {
            PublicCatalog? catalog;
            try
            {
                // The relative path is resolved against the base address of the shared HTTP
                // client.
                catalog = await BackendApi.Client.GetFromJsonAsync<PublicCatalog>("api/client/catalog");
            }
            catch (HttpRequestException) { return false; }
            catch (TaskCanceledException) { return false; }
            catch (JsonException) { return false; }
            // A JSON null body is treated like a failed fetch, so data is left untouched.
            if (catalog is null)
                return false;

            // Properties are matched by name only, so a public setting with no same-named
            // AppSettings property is skipped. Values are assigned as they are, so the two
            // property types must be compatible or SetValue throws.
            foreach (var property in typeof(PublicClientSettings).GetProperties())
                typeof(AppSettings).GetProperty(property.Name)?.SetValue(data.Settings, property.GetValue(catalog.Settings));

            // Local Ids {A,B} against catalog {B,C}: A is removed here, B is updated in place
            // below, and C is appended.
            data.Games.RemoveAll(game => catalog.Games.All(incoming => incoming.Id != game.Id));
            foreach (var incoming in catalog.Games)
            {
                // Updating the existing object keeps its identity for any code already holding a
                // reference to it.
                var existing = data.Games.Find(game => game.Id == incoming.Id);
                if (existing is null)
                    data.Games.Add(incoming);
                else
                    existing.CopyFrom(incoming);
            }

            // Save ignores write errors, so true means the in-memory data was refreshed, not that
            // the file was written.
            Save(data);
            return true;
        }
    }

    /// <summary>
    /// Downloads, verifies, installs and starts a game's launcher package in its own folder under
    /// LocalApplicationData. A package whose hash is already installed there is started again
    /// without downloading.
    /// </summary>
    public static class GameLauncher
    {
        /// <summary>
        /// Holds the hash of the last installed package inside its folder; it is compared
        /// case-insensitively with LauncherSha256 to decide whether to reinstall.
        /// </summary>
        private const string InstalledHashFile = "installed.sha256";
        /// <summary>
        /// Ids being installed or running, so a game is never started twice at once.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, bool> ActivePackages = new();

        /// <summary>
        /// The N format (32 hex digits, no hyphens) gives each package Id its own folder.
        /// </summary>
        public static string GetLauncherDirectory(ILauncherPackage package) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalnetia.Network", "Launchers", package.Id.ToString("N"));

        /// <summary>
        /// Returns once the game has started; setRunning gets true then, and false when its process
        /// exits (on a pool thread).
        /// </summary>
        public static async Task StartAsync(ILauncherPackage package, Action<bool> setRunning,
            IProgress<ClientUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            // TryAdd is atomic, so of two concurrent calls for the same Id only one proceeds and
            // the other throws before touching the folder.
            if (!ActivePackages.TryAdd(package.Id, true))
                throw new InvalidOperationException(package.Title + "正在运行。");

            var started = false;
            try
            {
                var folder = GetLauncherDirectory(package);
                // GetFullPath collapses .. segments, and the separator appended in the check below
                // keeps a sibling folder whose name merely starts with the Id from matching.
                var executable = Path.GetFullPath(Path.Combine(folder, package.LauncherExecutable));
                if (!executable.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("启动器程序路径无效。");

                var installedHashPath = Path.Combine(folder, InstalledHashFile);
                var expectedHash = package.LauncherSha256.Trim();
                // The hash file is written only after InstallAsync completes, so an interrupted
                // install is retried on the next start.
                if (!File.Exists(installedHashPath)
                    || !string.Equals(File.ReadAllText(installedHashPath), expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    await InstallAsync(package, folder, executable, progress, cancellationToken);
                    File.WriteAllText(installedHashPath, expectedHash);
                }

                progress?.Report(new ClientUpdateProgress("正在启动" + package.Title + "..."));
                // EnableRaisingEvents must be true for Exited to fire.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(executable, package.LauncherStartArguments)
                    {
                        WorkingDirectory = folder,
                        UseShellExecute = false
                    },
                    EnableRaisingEvents = true
                };
                process.Exited += (_, _) =>
                {
                    ActivePackages.TryRemove(package.Id, out _);
                    setRunning(false);
                    process.Dispose();
                };
                // Set before Start, so a process that exits at once cannot report false before
                // true has been reported.
                setRunning(true);
                try
                {
                    process.Start();
                }
                catch
                {
                    setRunning(false);
                    process.Dispose();
                    throw;
                }
                // From here on the finally block leaves the Id claimed; only the Exited handler
                // releases it.
                started = true;
            }
            finally
            {
                if (!started)
                    ActivePackages.TryRemove(package.Id, out _);
            }
        }

        private static async Task InstallAsync(ILauncherPackage package, string folder, string executable,
            IProgress<ClientUpdateProgress>? progress, CancellationToken cancellationToken)
        {
            // The URL is rejected before any folder or file is created.
            if (!ClientUpdateService.TryGetHttpUri(package.LauncherUrl, out var uri))
                throw new InvalidOperationException("启动器下载地址无效。");

            Directory.CreateDirectory(folder);
            // The archive sits in the shared Launchers folder, and the extra Guid keeps concurrent
            // or leftover downloads of the same package from colliding.
            var archive = Path.Combine(Path.GetDirectoryName(folder)!, $"{package.Id:N}-{Guid.NewGuid():N}.zip");
            try
            {
                await ClientUpdateService.DownloadPackageAsync(uri!, archive, "启动器", progress, cancellationToken);
                progress?.Report(new ClientUpdateProgress("正在校验启动器..."));
                // The archive is hashed before extraction, so one that does not match
                // LauncherSha256 is never unpacked.
                if (!await ClientUpdateService.HasExpectedHashAsync(archive, package.LauncherSha256, cancellationToken))
                    throw new InvalidOperationException("启动器校验失败，文件可能已损坏或被篡改。");
                progress?.Report(new ClientUpdateProgress("正在解压启动器..."));
                ClientUpdateService.ExtractPackageSafely(archive, folder);
            }
            finally
            {
                // Deletion errors are swallowed so they cannot replace an exception from download,
                // hash check or extraction.
                try { File.Delete(archive); } catch { }
            }

            // Only packages with install arguments run their executable as an installer, and
            // StartAsync launches the game only after this wait ends.
            if (!string.IsNullOrWhiteSpace(package.LauncherInstallArguments))
            {
                progress?.Report(new ClientUpdateProgress("正在安装" + package.Title + "..."));
                using var installer = Process.Start(new ProcessStartInfo(executable, package.LauncherInstallArguments)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false
                }) ?? throw new InvalidOperationException("无法启动" + package.Title + "安装程序。");
                // Cancellation ends only the wait by throwing; the installer process itself is not
                // stopped here.
                await installer.WaitForExitAsync(cancellationToken);
            }
        }
    }
}
