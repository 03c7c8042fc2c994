/*
 * Describes one game in the catalog and serves it as an ILauncherPackage, holding launcher
 * download, checksum and start data next to UI-facing state. JsonIgnore marks computed or
 * runtime-only members, so the favorite and running flags are not serialized with the entry. Only
 * IsFavorite and IsLauncherRunning raise PropertyChanged, and each also raises the text property
 * derived from it so bound labels refresh. Plain setters such as Title change silently. Clone and
 * CopyFrom move the same stored fields and give Tags a fresh list, so later edits to one entry's
 * tag list do not reach the other.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Jalnetia.Network.LegendPlatform;

public sealed class GameEntry : INotifyPropertyChanged, ILauncherPackage
{
    private bool _isFavorite;
    private bool _isLauncherRunning;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A new Guid is made for each instance, and Clone keeps it while CopyFrom leaves the target's
    /// own Id untouched.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "新游戏";
    public string Category { get; set; } = "单职业";

    public int SortOrder { get; set; }
    public string Description { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public string CoverImage { get; set; } = string.Empty;
    public string OpenDate { get; set; } = "本地版本";
    public string LauncherUrl { get; set; } = string.Empty;
    public string LauncherSha256 { get; set; } = string.Empty;
    public string LauncherInstallArguments { get; set; } = string.Empty;
    public string LauncherExecutable { get; set; } = string.Empty;
    public string LauncherStartArguments { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    [JsonIgnore]
    public bool HasOpenDate => !string.IsNullOrWhiteSpace(OpenDate);

    [JsonIgnore]
    public bool IsLauncherReady =>
        !string.IsNullOrWhiteSpace(LauncherUrl) &&
        !string.IsNullOrWhiteSpace(LauncherSha256) &&
        !string.IsNullOrWhiteSpace(LauncherExecutable);

    /// <summary>
    /// Running takes precedence over ready, and an entry that is neither yields an empty string
    /// rather than a label.
    /// </summary>
    [JsonIgnore]
    public string StatusText => IsLauncherRunning ? "运行中" : (IsLauncherReady ? "可进入" : string.Empty);

    [JsonIgnore]
    public bool IsLauncherRunning
    {
        get => _isLauncherRunning;
        // Private, so running state changes only through SetLauncherRunning. The equality check
        // keeps repeated calls with the same value from raising events.
        private set
        {
            if (_isLauncherRunning != value)
            {
                _isLauncherRunning = value;
                OnPropertyChanged();
                // StatusText is computed, so it must be announced by name here, or a bound status
                // label would keep its old text.
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Joins title, category, description and each tag with single spaces. Title "A", category "B",
    /// an empty description and tags ["x"] give "A B  x", with a double space.
    /// </summary>
    [JsonIgnore]
    public string SearchText => string.Join(' ', new[] { Title, Category, Description }.Concat(Tags));

    [JsonIgnore]
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite != value)
            {
                _isFavorite = value;
                OnPropertyChanged();
                // FavoriteButtonText is derived from IsFavorite, so it is raised too for the
                // button caption to update.
                OnPropertyChanged(nameof(FavoriteButtonText));
            }
        }
    }

    [JsonIgnore]
    public string FavoriteButtonText => IsFavorite ? "已收藏" : "收藏";

    public void SetLauncherRunning(bool isRunning)
    {
        IsLauncherRunning = isRunning;
    }

    public GameEntry Clone()
    {
        // Builds a separate copy with the same Id and a new Tags list. IsFavorite and running
        // state are not carried over, so the copy starts as neither favorite nor running.
        return new GameEntry
        {
            Id = Id,
            Title = Title,
            Category = Category,
            Description = Description,
            Tags = new List<string>(Tags),
            CoverImage = CoverImage,
            OpenDate = OpenDate,
            LauncherUrl = LauncherUrl,
            LauncherSha256 = LauncherSha256,
            LauncherInstallArguments = LauncherInstallArguments,
            LauncherExecutable = LauncherExecutable,
            LauncherStartArguments = LauncherStartArguments,
            Enabled = Enabled,
            SortOrder = SortOrder
        };
    }

    /// <summary>
    /// Overwrites this entry's stored fields in place, keeping its own Id, favorite flag and
    /// running state. None of these assignments raise PropertyChanged.
    /// </summary>
    public void CopyFrom(GameEntry source)
    {
        Title = source.Title;
        Category = source.Category;
        Description = source.Description;
        Tags = new List<string>(source.Tags);
        CoverImage = source.CoverImage;
        OpenDate = source.OpenDate;
        LauncherUrl = source.LauncherUrl;
        LauncherSha256 = source.LauncherSha256;
        LauncherInstallArguments = source.LauncherInstallArguments;
        LauncherExecutable = source.LauncherExecutable;
        LauncherStartArguments = source.LauncherStartArguments;
        Enabled = source.Enabled;
        SortOrder = source.SortOrder;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument, and when there are no subscribers nothing happens.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
