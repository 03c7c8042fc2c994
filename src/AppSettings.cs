/*
 * Plain data shapes with defaults for a game platform. PlatformData bundles a schema number, the
 * full AppSettings and the game list. PublicCatalog pairs a narrower PublicClientSettings with a
 * game list and an update time. PublicClientSettings repeats the label, link and announcement
 * members of AppSettings with the same names and defaults, but has no AutoLogin, OfficialGroup or
 * ConfirmBeforeStop.
 */
namespace Jalnetia.Network.LegendPlatform;

public sealed class PlatformData
{
    /// <summary>
    /// A new instance starts at 7, and any value read into this settable property replaces that
    /// default.
    /// </summary>
    public int SchemaVersion { get; set; } = 7;
    public AppSettings Settings { get; set; } = new();
    public List<GameEntry> Games { get; set; } = new();
}

public sealed class PublicCatalog
{
    public PublicClientSettings Settings { get; set; } = new();
    public List<GameEntry> Games { get; set; } = new();
    /// <summary>
    /// Left at DateTime's default value unless something assigns it, since no initializer is given.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

public sealed class PublicClientSettings
{
    public string OfficialGroupLabel { get; set; } = "官方群: 123456";
    public string OfficialGroupUrl { get; set; } = string.Empty;
    public string CustomerServiceLabel { get; set; } = "联系客服: 123456789";
    public string CustomerServiceUrl { get; set; } = string.Empty;
    public string DropRateBrowserUrl { get; set; } = string.Empty;
    public string Announcement { get; set; } = string.Empty;
    /// <summary>
    /// Font size and line height are plain integers with no range check, so 16 and 28 are only
    /// starting values.
    /// </summary>
    public int AnnouncementFontSize { get; set; } = 16;
    public int AnnouncementLineHeight { get; set; } = 28;
    public bool AnnouncementBold { get; set; }
    public bool AnnouncementUnderline { get; set; }
    /// <summary>
    /// Colors are strings in #RRGGBB hex form by default, and nothing here checks their format.
    /// </summary>
    public string AnnouncementTextColor { get; set; } = "#F3EFE5";
    public string AnnouncementBackgroundColor { get; set; } = "#151612";
    public string OfficialWebsiteUrl { get; set; } = string.Empty;
    public string SelfServiceUrl { get; set; } = string.Empty;
}

public sealed class AppSettings
{
    public bool AutoLogin { get; set; } = true;
    public string OfficialGroup { get; set; } = "123456";
    public string OfficialGroupLabel { get; set; } = "官方群: 123456";
    public string OfficialGroupUrl { get; set; } = string.Empty;
    public string CustomerServiceLabel { get; set; } = "联系客服: 123456789";
    public string CustomerServiceUrl { get; set; } = string.Empty;
    public string DropRateBrowserUrl { get; set; } = string.Empty;
    public string Announcement { get; set; } = string.Empty;
    public int AnnouncementFontSize { get; set; } = 16;
    public int AnnouncementLineHeight { get; set; } = 28;
    public bool AnnouncementBold { get; set; }
    public bool AnnouncementUnderline { get; set; }
    public string AnnouncementTextColor { get; set; } = "#F3EFE5";
    public string AnnouncementBackgroundColor { get; set; } = "#151612";
    public string OfficialWebsiteUrl { get; set; } = string.Empty;
    public string SelfServiceUrl { get; set; } = string.Empty;
    public bool ConfirmBeforeStop { get; set; } = true;
}
