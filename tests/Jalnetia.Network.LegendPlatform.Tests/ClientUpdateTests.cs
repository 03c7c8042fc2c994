/*
 * Tests ClientUpdateService's version check and online update against the update info served by
 * the test backend. Package files come from a loopback file server started for each test.
 * ServeUpdate serialises an anonymous object into TestBackend.Store.Update, which CheckAsync then
 * reads. StatusRecorder keeps every reported status so the fallback sequence can be checked.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalnetia.Network.LegendPlatform.Tests;

public class ClientUpdateTests : IAsyncLifetime
{
    private LoopbackFiles _files = null!;

    public async Task InitializeAsync()
    {
        await TestBackend.StartAsync();
        _files = await LoopbackFiles.StartAsync();
    }

    public async Task DisposeAsync() => await _files.DisposeAsync();

    private static void ServeUpdate(object info) =>
        TestBackend.Store.Update = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(info))!.AsObject();

    [Fact]
    public async Task NewerVersionIsOfferedWithItsLinks()
    {
        // A leading "v" in the version is accepted. With no incremental fields,
        // IncrementalPackageUrl comes back empty.
        ServeUpdate(new
        {
            latestVersion = "v9.1.0",
            packageUrl = "https://example.invalid/full.zip",
            packageSha256 = new string('a', 64),
            downloadUrl = "https://example.invalid/download",
            releaseNotes = "修复问题"
        });

        var result = await ClientUpdateService.CheckAsync();

        Assert.True(result.UpdateAvailable);
        Assert.Equal("v9.1.0", result.LatestVersion);
        Assert.Equal("https://example.invalid/full.zip", result.PackageUrl);
        Assert.Equal("https://example.invalid/download", result.DownloadUrl);
        Assert.Equal("修复问题", result.ReleaseNotes);
        Assert.Equal(string.Empty, result.IncrementalPackageUrl);
        Assert.True(ClientUpdateService.CanUpdateOnline(result));
    }

    [Theory]
    [InlineData("same")]
    [InlineData("0.9.9")]
    [InlineData("latest")]
    public async Task SameOlderOrUnreadableVersionIsNotOffered(string version)
    {
        // The value "same" is replaced by CurrentVersion. An equal, older or non-numeric version
        // is not offered.
        ServeUpdate(new { latestVersion = version == "same" ? ClientUpdateService.CurrentVersion : version });

        Assert.False((await ClientUpdateService.CheckAsync()).UpdateAvailable);
    }

    [Fact]
    public async Task BadIncrementalFallsBackToFullPackageWhichFailsTheIntegrityCheck()
    {
        // The full package holds only an unsigned exe and no integrity manifest. Its SHA-256 is
        // computed from these bytes, so the download check passes and the later integrity check
        // fails.
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(archive.CreateEntry("Jalnetia.Network.LegendPlatform.exe").Open());
            writer.Write("not signed");
        }
        var full = stream.ToArray();
        ServeUpdate(new
        {
            latestVersion = "9.2.0",
            packageUrl = _files.Add("full.zip", full),
            packageSha256 = Convert.ToHexString(SHA256.HashData(full)),
            downloadUrl = "https://example.invalid/download",
            releaseNotes = "",
            incrementalPackageUrl = _files.Add("incremental.zip", [1, 2, 3]),
            incrementalPackageSha256 = new string('0', 64)
        });
        var update = await ClientUpdateService.CheckAsync();
        var progress = new StatusRecorder();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientUpdateService.StartOnlineUpdateAsync(update, progress));

        // The outer error says both paths failed, and the inner one carries the full package's
        // integrity failure. The statuses show the switch, the unzip and then the signature check.
        Assert.Equal("增量包和完整包均无法完成更新。", error.Message);
        Assert.Equal("完整包安全校验失败：安全校验文件缺失", error.InnerException!.Message);
        Assert.Contains("增量包失败，正在切换完整包...\n增量包校验失败，文件可能已损坏或被篡改。", progress.Statuses);
        Assert.Contains("正在解压完整包...", progress.Statuses);
        Assert.Contains("正在验证完整包签名...", progress.Statuses);
    }

    private sealed class StatusRecorder : IProgress<ClientUpdateProgress>
    {
        public List<string> Statuses { get; } = [];

        public void Report(ClientUpdateProgress value) => Statuses.Add(value.Status);
    }
}
