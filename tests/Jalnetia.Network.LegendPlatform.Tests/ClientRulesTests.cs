/*
 * Unit tests for client rules that need no backend. They cover phone masking; GameEntry readiness,
 * status, search text and copying; and the stored close and announcement preferences. They also
 * cover the integrity check's refusals and ClientUpdateService's package checks, progress text and
 * apply-mode argument test.
 */
namespace Jalnetia.Network.LegendPlatform.Tests;

public class ClientRulesTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private const string Hash = "ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12";

    /// <summary>
    /// Only an eleven-digit, all-digit number, after trimming, is masked to its first three and
    /// last four digits. Ten digits or a letter leave the value as it is, and null gives an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("13812345678", "138****5678")]
    [InlineData(" 13812345678 ", "138****5678")]
    [InlineData("1381234567", "1381234567")]
    [InlineData("1381234567a", "1381234567a")]
    [InlineData(null, "")]
    public void MaskHidesOnlyElevenDigitNumbers(string? value, string expected)
    {
        Assert.Equal(expected, PhoneNumberDisplayFormatter.Mask(value!));
    }

    [Fact]
    public void GameEntryIsReadyOnlyWithUrlHashAndExecutable()
    {
        var game = new GameEntry { LauncherUrl = "https://example.invalid/a.zip", LauncherSha256 = Hash };
        Assert.False(game.IsLauncherReady);
        Assert.Equal(string.Empty, game.StatusText);

        // The URL and hash alone are not enough; readiness also needs the executable, and
        // StatusText stays empty until then.
        game.LauncherExecutable = "launcher.exe";
        Assert.True(game.IsLauncherReady);
        Assert.Equal("可进入", game.StatusText);

        var changed = new List<string?>();
        game.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        game.SetLauncherRunning(true);
        Assert.Equal("运行中", game.StatusText);
        // SetLauncherRunning raises PropertyChanged for IsLauncherRunning and then for StatusText,
        // in that order.
        Assert.Equal([nameof(GameEntry.IsLauncherRunning), nameof(GameEntry.StatusText)], changed);
    }

    [Fact]
    public void GameEntrySearchTextJoinsTitleCategoryDescriptionAndTags()
    {
        var game = new GameEntry { Title = "A", Category = "B", Description = string.Empty, Tags = ["x"] };
        // The parts are joined by single spaces, so the empty Description leaves two spaces
        // between "B" and "x".
        Assert.Equal("A B  x", game.SearchText);
    }

    [Fact]
    public void CopyFromKeepsIdFavouriteAndRunningState()
    {
        var target = new GameEntry { Title = "旧", IsFavorite = true };
        target.SetLauncherRunning(true);
        var source = new GameEntry { Title = "新", Tags = ["复古"], SortOrder = 3, LauncherExecutable = "a.exe" };

        target.CopyFrom(source);
        // Changing source.Tags after the copy shows that CopyFrom copied the tag list instead of
        // sharing it.
        source.Tags.Add("later");

        // Id, IsFavorite and the running state stay with the target; the other fields come from
        // the source.
        Assert.NotEqual(source.Id, target.Id);
        Assert.True(target.IsFavorite);
        Assert.True(target.IsLauncherRunning);
        Assert.Equal("新", target.Title);
        Assert.Equal(3, target.SortOrder);
        Assert.Equal("a.exe", target.LauncherExecutable);
        Assert.Equal(["复古"], target.Tags);
    }

    [Fact]
    public void ClosePreferenceAskIsNotStored()
    {
        ClosePreferenceService.Save(ClosePreference.MinimizeToTray);
        // Saving Ask leaves the earlier stored choice in place, so Load still returns
        // MinimizeToTray.
        ClosePreferenceService.Save(ClosePreference.Ask);
        Assert.Equal(ClosePreference.MinimizeToTray, ClosePreferenceService.Load());

        ClosePreferenceService.Save(ClosePreference.Exit);
        Assert.Equal(ClosePreference.Exit, ClosePreferenceService.Load());
    }

    [Fact]
    public void AnnouncementIsHiddenOnlyOnTheDayItWasSuppressed()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Data", "announcement-preferences.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Deleting the file makes the first check start with nothing stored.
        File.Delete(file);
        Assert.False(AnnouncementPreferenceService.IsSuppressedToday());

        AnnouncementPreferenceService.SuppressToday();
        Assert.True(AnnouncementPreferenceService.IsSuppressedToday());

        // A SuppressedDate of yesterday no longer hides the announcement, and unreadable JSON also
        // counts as not suppressed.
        File.WriteAllText(file, $"{{\"SuppressedDate\":\"{DateTime.Now.AddDays(-1):yyyy-MM-dd}\"}}");
        Assert.False(AnnouncementPreferenceService.IsSuppressedToday());

        File.WriteAllText(file, "{not json");
        Assert.False(AnnouncementPreferenceService.IsSuppressedToday());
    }

    [Fact]
    public void IntegrityCheckRefusesMissingFilesAndBadSignatures()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // A new empty temp folder has no manifest or signature file.
        Assert.Equal("安全校验文件缺失", ClientIntegrityVerifier.VerifyDirectory(directory).Message);

        File.WriteAllText(Path.Combine(directory, "integrity-manifest.json"), "{\"schemaVersion\":1,\"product\":\"Jalnetia.Network.LegendPlatform\",\"files\":[]}");
        File.WriteAllText(Path.Combine(directory, "integrity-manifest.sig"), Convert.ToBase64String(new byte[384]));
        // A signature that decodes from base64 but does not verify gives the invalid-signature
        // message. Text that is not base64 gives the general failure message instead.
        var badSignature = ClientIntegrityVerifier.VerifyDirectory(directory);
        Assert.False(badSignature.Success);
        Assert.Equal("安全签名无效", badSignature.Message);

        File.WriteAllText(Path.Combine(directory, "integrity-manifest.sig"), "not base64!");
        Assert.Equal("无法完成客户端安全校验", ClientIntegrityVerifier.VerifyDirectory(directory).Message);
    }

    /// <summary>
    /// An https link with a 64-hex-digit hash is accepted in either letter case, with dashes and
    /// spaces ignored. An ftp link, a bare file name, a short hash, non-hex characters and a null
    /// hash are all refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.invalid/full.zip", Hash, true)]
    [InlineData("https://example.invalid/full.zip", "AB12-CD34 EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12", true)]
    [InlineData("ftp://example.invalid/full.zip", Hash, false)]
    [InlineData("full.zip", Hash, false)]
    [InlineData("https://example.invalid/full.zip", "ab12", false)]
    [InlineData("https://example.invalid/full.zip", "zz12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12", false)]
    [InlineData("https://example.invalid/full.zip", null, false)]
    public void UpdatePackageNeedsHttpLinkAndSha256(string url, string? sha256, bool expected)
    {
        // The same link and hash fill the full-package slots in one result and the incremental
        // slots in the other. Both results must pass or fail together with CanUpdateOnline.
        var full = new ClientUpdateResult(true, "2.0.0", url, sha256!, "", "", "", "");
        var incremental = new ClientUpdateResult(true, "2.0.0", "", "", "", "", url, sha256!);

        Assert.Equal(expected, full.HasFullPackage);
        Assert.Equal(expected, incremental.HasIncrementalPackage);
        Assert.Equal(expected, ClientUpdateService.CanUpdateOnline(full));
        Assert.Equal(expected, ClientUpdateService.CanUpdateOnline(incremental));
    }

    [Fact]
    public void ProgressTextShowsSpeedAndSizesOnceSomethingIsMeasured()
    {
        // With no byte counts measured, the progress text is empty.
        Assert.Equal(string.Empty, ClientUpdateService.FormatProgressText(new ClientUpdateProgress("正在准备")));
        // 5,242,880 bytes is 5 × 1,048,576, shown as 5.0M, and 1,048,576 bytes per second is shown
        // as 1.0M/s. An unknown total prints as ?M.
        Assert.Equal("下载速度：1.0M/s    5.0M/10.0M",
            ClientUpdateService.FormatProgressText(new ClientUpdateProgress("下载", 5242880, 10485760, 1048576)));
        Assert.Equal("下载速度：0.0M/s    0.5M/?M",
            ClientUpdateService.FormatProgressText(new ClientUpdateProgress("下载", 524288, null, 0)));
    }

    [Fact]
    public void ApplyModeNeedsTheFlagAndFiveArguments()
    {
        // The flag matches regardless of case, and four arguments are too few.
        Assert.True(ClientUpdateService.IsApplyMode(["--APPLY-UPDATE", "1", "pkg", "target", "https://example.invalid"]));
        Assert.False(ClientUpdateService.IsApplyMode(["--apply-update", "1", "pkg", "target"]));
        Assert.False(ClientUpdateService.IsApplyMode(["--update", "1", "pkg", "target", "https://example.invalid"]));
    }
}
