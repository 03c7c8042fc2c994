/*
 * Checks PlatformDataStore's refresh from the test backend's catalog, its behaviour when the
 * backend is down, and its reading of a corrupt data file. It also checks RemoteImageCache's
 * background download of a cover from a loopback file server. Each refresh test sets
 * TestBackend.Store.Catalog to a JSON object before calling RefreshAsync.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalnetia.Network.LegendPlatform.Tests;

public class CatalogTests : IAsyncLifetime
{
    public Task InitializeAsync() => TestBackend.StartAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task RefreshCopiesSettingsMergesGamesByIdAndSaves()
    {
        var kept = new GameEntry { Title = "旧标题", IsFavorite = true };
        var dropped = new GameEntry { Title = "已下架" };
        var added = Guid.NewGuid();
        var data = new PlatformData { Games = [kept, dropped] };
        data.Settings.AutoLogin = false;
        data.Settings.OfficialGroup = "654321";
        data.Settings.SelfServiceUrl = "https://old.example.invalid/";
        // AutoLogin and OfficialGroup are absent from this catalog and must keep their local
        // values, while SelfServiceUrl is present and gets replaced. The entry named dropped is
        // not listed, so refresh removes it.
        TestBackend.Store.Catalog = JsonNode.Parse($$"""
            {
              "settings": { "officialGroupLabel": "官方群: 888", "announcementFontSize": 20, "selfServiceUrl": "https://pay.example.invalid/" },
              "games": [
                { "id": "{{kept.Id}}", "title": "新标题", "tags": ["复古"], "sortOrder": 2 },
                { "id": "{{added}}", "title": "新游戏", "sortOrder": 1 }
              ]
            }
            """)!.AsObject();

        Assert.True(await PlatformDataStore.RefreshAsync(data));

        Assert.Equal("官方群: 888", data.Settings.OfficialGroupLabel);
        Assert.Equal(20, data.Settings.AnnouncementFontSize);
        Assert.Equal("https://pay.example.invalid/", data.Settings.SelfServiceUrl);
        Assert.False(data.Settings.AutoLogin);
        Assert.Equal("654321", data.Settings.OfficialGroup);
        Assert.Equal([kept.Id, added], data.Games.Select(game => game.Id));
        // Existing entries are updated in place: the same object, with its IsFavorite flag kept.
        Assert.Same(kept, data.Games[0]);
        Assert.Equal("新标题", kept.Title);
        Assert.Equal(["复古"], kept.Tags);
        Assert.True(kept.IsFavorite);

        // Load reads back what RefreshAsync saved.
        var stored = PlatformDataStore.Load();
        Assert.Equal(["新标题", "新游戏"], stored.Games.Select(game => game.Title));
        Assert.Equal([kept.Id, added], stored.Games.Select(game => game.Id));
        Assert.False(stored.Settings.AutoLogin);
        Assert.Equal("官方群: 888", stored.Settings.OfficialGroupLabel);
    }

    [Fact]
    public async Task UnreachableBackendKeepsTheStoredData()
    {
        var game = new GameEntry { Title = "本地" };
        var data = new PlatformData { Games = [game] };
        data.Settings.OfficialGroupLabel = "本地群";

        // The finally restarts the backend even if the assertion fails, because the other tests
        // share it.
        await TestBackend.StopAsync();
        try
        {
            Assert.False(await PlatformDataStore.RefreshAsync(data));
        }
        finally
        {
            await TestBackend.StartAsync();
        }

        // A failed refresh leaves settings and games untouched.
        Assert.Equal("本地群", data.Settings.OfficialGroupLabel);
        Assert.Same(game, Assert.Single(data.Games));
    }

    [Fact]
    public void UnreadableStoredDataGivesNewData()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PlatformDataStore.DataFile)!);
        // Writes invalid JSON to the real data file; Load then falls back to fresh defaults.
        File.WriteAllText(PlatformDataStore.DataFile, "{ broken");

        var data = PlatformDataStore.Load();

        Assert.Empty(data.Games);
        Assert.True(data.Settings.AutoLogin);
    }

    [Fact]
    public async Task DownloadedCoverIsReturnedFromTheCache()
    {
        await using var files = await LoopbackFiles.StartAsync();
        var image = RandomNumberGenerator.GetBytes(512);
        // The random file name keeps the URL out of the cache at the start.
        var url = files.Add($"cover-{Guid.NewGuid():N}.png", image);
        Assert.Null(RemoteImageCache.GetCachedPath(url));

        RemoteImageCache.QueueDownload(url);
        string? path = null;
        // QueueDownload works in the background, so the test polls up to 100 times at 100 ms,
        // about ten seconds, for the cached path.
        for (var attempt = 0; attempt < 100 && path is null; attempt++)
        {
            await Task.Delay(100);
            path = RemoteImageCache.GetCachedPath(url);
        }

        Assert.NotNull(path);
        // The cached file keeps the URL's .png extension and the exact downloaded bytes.
        Assert.EndsWith(".png", path);
        Assert.Equal(image, File.ReadAllBytes(path));
    }
}
