/*
 * Tests how GameLauncher downloads, hash-checks, installs and starts a launcher package served
 * from a loopback file server. LauncherZip builds a zip holding an executable shell script, and
 * Package wraps it in a GameEntry with the served URL, its SHA-256 and install and start
 * arguments. The script appends each call's arguments to calls.txt, which shows whether install
 * ran and how often start ran.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Jalnetia.Network.LegendPlatform.Tests;

public class GameLauncherTests : IAsyncLifetime
{
    private LoopbackFiles _files = null!;

    public async Task InitializeAsync() => _files = await LoopbackFiles.StartAsync();

    public async Task DisposeAsync() => await _files.DisposeAsync();

    /// <summary>
    /// A launcher that logs its arguments to calls.txt in its working folder, then sleeps for the
    /// seconds given as its second argument.
    /// </summary>
    private static byte[] LauncherZip()
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry("bin/launcher.sh");
            // The upper 16 bits of ExternalAttributes carry Unix mode bits. Octal 100755 marks a
            // regular file with rwxr-xr-x, so the script can run after extraction.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            // "$*" logs all arguments. "${2:-0}" falls back to 0 when there is no second argument,
            // as with "--install".
            writer.Write("#!/bin/sh\necho \"$*\" >> calls.txt\nsleep \"${2:-0}\"\n");
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Without overrides the zip is served under a new name with its real SHA-256, so each test can
    /// break either the hash or the link alone.
    /// </summary>
    private GameEntry Package(byte[] zip, string? sha256 = null, string? url = null) => new()
    {
        Title = "测试游戏",
        LauncherUrl = url ?? _files.Add($"launcher-{Guid.NewGuid():N}.zip", zip),
        LauncherSha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(zip)),
        LauncherExecutable = "bin/launcher.sh",
        LauncherInstallArguments = "--install",
        LauncherStartArguments = "--start 1"
    };

    [Fact]
    public async Task PackageIsInstalledOnceStartedAndReusedForTheSameHash()
    {
        var game = Package(LauncherZip());
        var states = new List<bool>();
        var exited = new TaskCompletionSource();
        // Records every change of the running state and completes exited when the state turns
        // false.
        game.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(GameEntry.IsLauncherRunning))
                return;
            lock (states)
                states.Add(game.IsLauncherRunning);
            if (!game.IsLauncherRunning)
                exited.TrySetResult();
        };

        await GameLauncher.StartAsync(game, game.SetLauncherRunning);
        // A second start while the first is still running is refused.
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => GameLauncher.StartAsync(game, game.SetLauncherRunning));
        Assert.Equal("测试游戏正在运行。", twice.Message);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal([true, false], states);
        var calls = Path.Combine(GameLauncher.GetLauncherDirectory(game), "calls.txt");
        // The first start ran the installer with "--install" and then the launcher with the start
        // arguments.
        Assert.Equal(["--install", "--start 1"], File.ReadAllLines(calls));

        exited = new TaskCompletionSource();
        await GameLauncher.StartAsync(game, game.SetLauncherRunning);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(15));

        // The second start reuses the installed files: only one more start call is logged, and the
        // file server received exactly one request.
        Assert.Equal(["--install", "--start 1", "--start 1"], File.ReadAllLines(calls));
        Assert.Equal(1, Assert.Single(_files.Requests).Value);
    }

    [Fact]
    public async Task BadHashOrLinkIsRefusedAndNothingStarts()
    {
        var zip = LauncherZip();
        var wrongHash = Package(zip, sha256: new string('0', 64));
        var notHttp = Package(zip, url: "file:///tmp/launcher.zip");

        // A wrong hash and a file: link are each refused with their own message. For the wrong
        // hash, nothing is extracted or run.
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => GameLauncher.StartAsync(wrongHash, wrongHash.SetLauncherRunning));
        var refusedLink = await Assert.ThrowsAsync<InvalidOperationException>(() => GameLauncher.StartAsync(notHttp, notHttp.SetLauncherRunning));

        Assert.Equal("启动器校验失败，文件可能已损坏或被篡改。", mismatch.Message);
        Assert.Equal("启动器下载地址无效。", refusedLink.Message);
        Assert.False(wrongHash.IsLauncherRunning);
        Assert.False(File.Exists(Path.Combine(GameLauncher.GetLauncherDirectory(wrongHash), "bin", "launcher.sh")));
        Assert.False(File.Exists(Path.Combine(GameLauncher.GetLauncherDirectory(wrongHash), "calls.txt")));
    }
}
