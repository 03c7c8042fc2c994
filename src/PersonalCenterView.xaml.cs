/*
 * Runs the personal center control. It fills an account overview with the membership tier and a
 * live expiry countdown, lists game bindings and lets the user request a transfer, and handles
 * password change and logout. Two one-second DispatcherTimers hold shared state: one redraws the
 * countdown, and the other counts ticks before it queries bindings again while no binding exists
 * or a transfer is pending. Binding data flows from AccountService through
 * RefreshGameBindingStateAsync into the unbound, bound or error view, and _bindingBusy keeps
 * refreshes and transfer requests from overlapping. Navigation and logout are reported to the host
 * through events.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Jalnetia.Network.LegendPlatform;

public partial class PersonalCenterView : UserControl
{
    /// <summary>
    /// Indexed by GetMembershipIcon. Index 0 is the fallback for any tier that is not premium or
    /// top, so the order of these entries must match that switch.
    /// </summary>
    private static readonly string[] MembershipIconSources =
    [
        "pack://siteoforigin:,,,/Assets/membership-tiers/normal.png",
        "pack://siteoforigin:,,,/Assets/membership-tiers/premium.png",
        "pack://siteoforigin:,,,/Assets/membership-tiers/top.png"
    ];

    private AccountUser _user;
    private readonly AccountService _accountService;
    private readonly string _selfServiceUrl;
    /// <summary>
    /// Held in UTC so it can be compared directly with DateTime.UtcNow. It is set only by
    /// ApplyAccountProfile.
    /// </summary>
    private DateTime? _monthlyExpiresAtUtc;
    private readonly DispatcherTimer _monthlyCountdownTimer;
    private readonly DispatcherTimer _bindingStatusTimer;
    /// <summary>
    /// Guards the password change and logout handlers, so a second click or an Enter press cannot
    /// start another request while one is running.
    /// </summary>
    private bool _busy;
    private bool _bindingBusy;
    /// <summary>
    /// Becomes true only after a successful fetch. After that, an unforced refresh is skipped, and
    /// the loading panel is not shown again.
    /// </summary>
    private bool _bindingLoaded;
    /// <summary>
    /// Number of binding-timer ticks left before the next forced refresh. Each tick subtracts one,
    /// and a refresh runs when the count reaches zero or below.
    /// </summary>
    private int _bindingStatusPollCountdown;
    /// <summary>
    /// Records whether the binding poll was running when the view was unloaded, so Loaded can
    /// resume it.
    /// </summary>
    private bool _bindingPollPaused;
    private GameBindingInfo? _currentBinding;
    /// <summary>
    /// Tier keys here must equal the strings returned by NormalizeMembershipTier ("none",
    /// "premium", "top"). ConfigureMembershipCards marks the current card by exact key equality.
    /// </summary>
    private static readonly MembershipTierDefinition[] MembershipTiers =
    [
        new("none", "普通用户", "免费",
        [
            new("初始货币", "0"),
            new("货币触发", "1%"),
            new("初始经验", "0%"),
            new("初始爆率", "0%"),
            new("额外鞭尸", "0%"),
            new("切割概率", "0%")
        ]),
        new("premium", "尊享月卡用户", "88元 / 30天",
        [
            new("初始货币", "1000真实充值"),
            new("货币触发", "5%"),
            new("初始经验", "100%"),
            new("初始爆率", "100%"),
            new("额外鞭尸", "15%"),
            new("切割概率", "2%")
        ]),
        new("top", "顶赞月卡用户", "288元 / 30天",
        [
            new("初始货币", "20000真实充值"),
            new("货币触发", "10%"),
            new("初始经验", "300%"),
            new("初始爆率", "500%"),
            new("额外鞭尸", "30%"),
            new("切割概率", "5%"),
            new("斩杀效果", "怪物生命低于10%直接斩杀")
        ])
    ];

    /// <summary>
    /// The view only raises these events. The host decides what logout or navigation actually does.
    /// </summary>
    public event EventHandler? LoggedOut;
    public event EventHandler? NavigateToLobbyRequested;
    public event EventHandler? NavigateToWalletRequested;

    private string _activeSection = "overview";

    public PersonalCenterView(AccountUser user, AccountService accountService, string selfServiceUrl)
    {
        InitializeComponent();
        _user = user;
        _accountService = accountService;
        // A null URL is stored as an empty string, and surrounding whitespace is removed.
        _selfServiceUrl = selfServiceUrl?.Trim() ?? string.Empty;
        _monthlyCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _monthlyCountdownTimer.Tick += MonthlyCountdownTimer_Tick;
        _bindingStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _bindingStatusTimer.Tick += BindingStatusTimer_Tick;
        Loaded += PersonalCenterView_Loaded;
        Unloaded += PersonalCenterView_Unloaded;

        OverviewUsernameText.Text = PhoneNumberDisplayFormatter.Mask(user.Username);
        // D5 pads the id with zeros to five digits: 42 becomes "00042". Longer ids are shown in
        // full.
        OverviewAccountIdText.Text = $"账号 ID  {user.NumericId:D5}";
        // Runs before the control is loaded, so the countdown timer may already be started here.
        // Unloaded and Loaded then stop and restart it.
        ApplyAccountProfile(user);
        LoginCreatedAtText.Text = FormatTime(user.CreatedAt);
        LoginLastLoginText.Text = FormatTime(user.LastLoginAt);
        PasswordStatusText.Text = "修改密码需要验证当前密码和二级密码";
    }

    /// <summary>
    /// Unloaded stops both timers, so the countdown is restarted here each time the view is shown
    /// again. It is restarted only while expiry is still in the future, and the binding poll only
    /// if it was running when the view was unloaded.
    /// </summary>
    private void PersonalCenterView_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateMonthlyCountdown();
        if (_user.IsMonthlyMember && _monthlyExpiresAtUtc is not null
            && _monthlyExpiresAtUtc.Value > DateTime.UtcNow)
        {
            _monthlyCountdownTimer.Start();
        }
        if (_bindingPollPaused)
        {
            _bindingStatusTimer.Start();
        }
    }

    private void PersonalCenterView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Must be read before Stop below, because Stop clears IsEnabled.
        _bindingPollPaused = _bindingStatusTimer.IsEnabled;
        _monthlyCountdownTimer.Stop();
        _bindingStatusTimer.Stop();
    }

    private void MonthlyCountdownTimer_Tick(object? sender, EventArgs e)
    {
        UpdateMonthlyCountdown();
    }

    private void UpdateMonthlyCountdown()
    {
        // The upgrade button shows only for premium members. A top member has nothing to upgrade
        // to, and a non-member is offered the open button instead.
        UpgradeTopButton.Visibility = NormalizeMembershipTier(_user.MonthlyTier, _user.IsMonthlyMember) == "premium"
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Covers non-members and members with no expiry date. The timer is stopped, so no further
        // ticks redraw this text.
        if (!_user.IsMonthlyMember || _monthlyExpiresAtUtc is null)
        {
            OverviewMonthlyRemainingText.Text = "未开通";
            OverviewMonthlyRemainingText.Foreground = (Brush)FindResource("MutedBrush");
            RenewMonthlyButton.Visibility = Visibility.Collapsed;
            OpenMonthlyButton.Visibility = Visibility.Visible;
            _monthlyCountdownTimer.Stop();
            return;
        }

        var remaining = _monthlyExpiresAtUtc.Value - DateTime.UtcNow;
        // Once expiry passes, the timer stops itself, and the text stays at the expired state
        // until the profile is applied again.
        if (remaining <= TimeSpan.Zero)
        {
            OverviewMonthlyRemainingText.Text = "已到期";
            OverviewMonthlyRemainingText.Foreground = (Brush)FindResource("MutedBrush");
            RenewMonthlyButton.Visibility = Visibility.Collapsed;
            OpenMonthlyButton.Visibility = Visibility.Visible;
            _monthlyCountdownTimer.Stop();
            return;
        }

        RenewMonthlyButton.Visibility = Visibility.Visible;
        OpenMonthlyButton.Visibility = Visibility.Collapsed;
        // Days are not padded, but the other units are. For example, 1 day, 2 h, 3 min and 4 s
        // remaining shows as "1天 02时 03分 04秒".
        OverviewMonthlyRemainingText.Text = $"{remaining.Days}天 {remaining.Hours:D2}时 {remaining.Minutes:D2}分 {remaining.Seconds:D2}秒";
        OverviewMonthlyRemainingText.Foreground = GetMembershipBrush(NormalizeMembershipTier(_user.MonthlyTier, _user.IsMonthlyMember));
    }

    private async Task RefreshGameBindingStateAsync(bool force = false)
    {
        // Without force, the call only loads once; Section_Checked relies on this when the user
        // revisits the binding tab. An in-flight request makes any call return at once.
        if (_bindingBusy || (_bindingLoaded && !force))
        {
            return;
        }

        _bindingBusy = true;
        RefreshBindingButton.IsEnabled = false;
        // The loading panel replaces the content only on the first load. Later refreshes keep the
        // current panel visible until the new result arrives.
        if (!_bindingLoaded)
        {
            BindingLoadingPanel.Visibility = Visibility.Visible;
            BindingUnboundPanel.Visibility = Visibility.Collapsed;
            BindingBoundPanel.Visibility = Visibility.Collapsed;
        }

        try
        {
            // Sorted by the name the server returns, then by key. Display names are resolved
            // afterwards, so the order follows the raw names.
            var bindings = (await _accountService.GetGameBindingsAsync())
                .OrderBy(item => item.GameDisplayName)
                .ThenBy(item => item.GameKey)
                .ToList();
            // Set only on success. A failed first load leaves it false, so the next unforced call
            // tries again.
            _bindingLoaded = true;
            if (bindings.Count == 0)
            {
                ShowUnboundGameState();
            }
            else
            {
                ShowBoundGameState(bindings);
            }
        }
        catch (AccountServiceException ex)
        {
            // The error view does not stop the binding timer. If polling was on, the tick handler
            // has just reset the countdown to 5, so it retries about every five seconds.
            ShowGameBindingError(ex.Message);
        }
        catch (HttpRequestException)
        {
            ShowGameBindingError("无法连接账号服务器");
        }
        catch (TaskCanceledException)
        {
            ShowGameBindingError("账号服务器响应超时");
        }
        finally
        {
            _bindingBusy = false;
            RefreshBindingButton.IsEnabled = true;
        }
    }

    private void ShowUnboundGameState()
    {
        _currentBinding = null;
        BindingLoadingPanel.Visibility = Visibility.Collapsed;
        BindingBoundPanel.Visibility = Visibility.Collapsed;
        BindingUnboundPanel.Visibility = Visibility.Visible;
        BindingStatusText.Text = "未绑定";
        BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xA7, 0xAB, 0xB0));
        BindingMessageText.Foreground = (Brush)FindResource("MutedBrush");
        BindingMessageText.Text = "等待游戏内提交，绑定状态每5秒自动刷新。";
        // The first poll runs after five ticks, which is about five seconds.
        _bindingStatusPollCountdown = 5;
        _bindingStatusTimer.Start();
    }

    private void ShowBoundGameState(IReadOnlyList<GameBindingInfo> bindings)
    {
        // The single selected binding is cleared. A transfer from the list takes its binding from
        // the clicked button's Tag instead.
        _currentBinding = null;
        _bindingStatusTimer.Stop();
        BindingLoadingPanel.Visibility = Visibility.Collapsed;
        BindingUnboundPanel.Visibility = Visibility.Collapsed;
        BindingBoundPanel.Visibility = Visibility.Visible;
        // This Select sets GameDisplayName on the binding objects themselves, not on copies,
        // before they are bound to the list.
        BindingListControl.ItemsSource = bindings
            .Select(binding =>
            {
                binding.GameDisplayName = ResolveBindingDisplayName(binding.GameKey, binding.GameDisplayName);
                return binding;
            })
            .ToList();
        BindingStatusText.Text = "已绑定";
        BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0xC6, 0x6E));
        // If any one binding is pending, the whole status shows as processing, and polling runs
        // with a shorter first wait. Three ticks are 3→2→1→0, so the refresh comes on the third
        // second.
        if (bindings.Any(item => string.Equals(item.TransferStatus, "pending", StringComparison.OrdinalIgnoreCase)))
        {
            BindingStatusText.Text = "处理中";
            BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCA, 0x70));
            _bindingStatusPollCountdown = 3;
            _bindingStatusTimer.Start();
        }
    }

    private static string ResolveBindingDisplayName(string gameKey, string? displayName)
    {
        // A server name is kept unless it is blank or equals the key apart from case and
        // whitespace. For example, key "abc" with name "ABC" is not mapped and falls through to
        // the default arm below, which returns "ABC".
        if (!string.IsNullOrWhiteSpace(displayName)
            && !string.Equals(displayName.Trim(), gameKey.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return displayName;
        }

        // Only the two keys listed are mapped. Any other key falls back to the server name, or to
        // the key itself when the name is blank.
        return gameKey.Trim().ToLowerInvariant() switch
        {
            "xiangrui-fugu" => "祥瑞复古",
            "dameng-chenmo" => "大梦沉默",
            _ => string.IsNullOrWhiteSpace(displayName) ? gameKey : displayName
        };
    }

    private void ShowBoundGameState(GameBindingInfo binding)
    {
        _currentBinding = binding;
        _bindingStatusTimer.Stop();
        BindingLoadingPanel.Visibility = Visibility.Collapsed;
        BindingUnboundPanel.Visibility = Visibility.Collapsed;
        BindingBoundPanel.Visibility = Visibility.Visible;
        BindingStatusText.Text = "已绑定";
        BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0xC6, 0x6E));
        BoundGameAccountText.Text = binding.GameAccountMasked;
        BoundCharacterText.Text = binding.PrimaryCharacter;
        BoundAtText.Text = FormatTime(binding.BoundAt);
        if (string.Equals(binding.TransferStatus, "pending", StringComparison.OrdinalIgnoreCase))
        {
            BindingStatusText.Text = "封禁处理中";
            BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCA, 0x70));
            TransferBindingButton.Content = "正在处理";
            TransferBindingButton.IsEnabled = false;
            TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCA, 0x70));
            TransferBindingMessageText.Text = "正在永久封禁旧游戏账号，请勿关闭游戏服务端；完成后本页会自动刷新。";
            _bindingStatusPollCountdown = 3;
            _bindingStatusTimer.Start();
            return;
        }
        TransferBindingButton.Content = string.Equals(binding.TransferStatus, "failed", StringComparison.OrdinalIgnoreCase)
            ? "重新申请转区"
            : "解绑并转区";
        TransferBindingButton.IsEnabled = true;
        if (string.Equals(binding.TransferStatus, "failed", StringComparison.OrdinalIgnoreCase))
        {
            TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
            TransferBindingMessageText.Text = string.IsNullOrWhiteSpace(binding.TransferMessage)
                ? "旧游戏账号封禁失败，原绑定未解除，请重试或联系管理员。"
                : binding.TransferMessage;
            return;
        }
        TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0x8D, 0x87));
        TransferBindingMessageText.Text = "完成后可在此版本绑定新的游戏账号，玩家无法恢复旧账号。";
    }

    private void ShowGameBindingError(string message)
    {
        BindingLoadingPanel.Visibility = Visibility.Collapsed;
        BindingBoundPanel.Visibility = Visibility.Collapsed;
        BindingUnboundPanel.Visibility = Visibility.Visible;
        BindingStatusText.Text = "读取失败";
        BindingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
        BindingMessageText.Text = message;
        BindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
    }

    private async void BindingStatusTimer_Tick(object? sender, EventArgs e)
    {
        // Skips a tick that arrives after the timer has been stopped, for example by a bound state
        // or by Unloaded.
        if (!_bindingStatusTimer.IsEnabled)
        {
            return;
        }

        _bindingStatusPollCountdown--;
        // If a refresh is still running when the count reaches zero, this tick is skipped. The
        // next tick drives the count below zero, so the refresh starts as soon as the busy flag
        // clears.
        if (_bindingStatusPollCountdown > 0 || _bindingBusy)
        {
            return;
        }

        // The count is reset before awaiting, so ticks that arrive during the request count toward
        // the next poll. The Show methods called by the refresh may then overwrite it with 5 or 3.
        _bindingStatusPollCountdown = 5;
        await RefreshGameBindingStateAsync(true);
    }

    private async void RefreshBinding_Click(object sender, RoutedEventArgs e)
    {
        await RefreshGameBindingStateAsync(true);
    }

    private async void TransferBinding_Click(object sender, RoutedEventArgs e)
    {
        // Buttons in the binding list carry their binding in Tag. A click from the single transfer
        // button keeps the previously selected binding.
        if (sender is Button { Tag: GameBindingInfo binding })
        {
            _currentBinding = binding;
        }
        if (_bindingBusy || _currentBinding is null)
        {
            return;
        }

        // Nothing is sent unless the confirm dialog returns true. Cancelling or closing the dialog
        // leaves everything unchanged.
        var confirm = new GameTransferConfirmWindow(_currentBinding.GameDisplayName, _currentBinding.GameAccountMasked)
        {
            Owner = Window.GetWindow(this)
        };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        // Marked busy before the request, so the binding poll and manual refresh skip their own
        // requests until this one finishes.
        _bindingBusy = true;
        var refreshAfter = false;
        if (sender is Button senderButton)
        {
            senderButton.IsEnabled = false;
            senderButton.Content = "正在提交";
        }
        TransferBindingButton.Content = "正在提交";
        try
        {
            // On success, the local copy is marked pending at once, and refreshAfter keeps the
            // clicked button disabled until the refresh rebuilds the list.
            await _accountService.RequestGameTransferAsync(_currentBinding.Id);
            _currentBinding.TransferStatus = "pending";
            _currentBinding.TransferRequestedAt = DateTime.UtcNow;
            _currentBinding.TransferStatus = "pending";
            refreshAfter = true;
        }
        catch (AccountServiceException ex)
        {
            TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
            TransferBindingMessageText.Text = ex.Message;
        }
        catch (HttpRequestException)
        {
            TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
            TransferBindingMessageText.Text = "无法连接账号服务器，原绑定未解除";
        }
        catch (TaskCanceledException)
        {
            TransferBindingMessageText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94));
            TransferBindingMessageText.Text = "账号服务器响应超时，请刷新状态后确认结果";
            // A timeout may still have reached the server, so the result is re-read rather than
            // the button being restored.
            refreshAfter = true;
        }
        finally
        {
            _bindingBusy = false;
            // The button is re-enabled only after a definite failure. In the success and timeout
            // cases, the refresh that follows redraws the state.
            if (!refreshAfter)
            {
                if (sender is Button restoredButton)
                {
                    restoredButton.IsEnabled = true;
                    restoredButton.Content = "解绑并转区";
                }
            }
        }

        if (refreshAfter)
        {
            await RefreshGameBindingStateAsync(true);
        }
    }

    private void ConfigureMembershipCards(string currentTier)
    {
        var lineBrush = (Brush)FindResource("LineBrush");
        // Builds one card per tier in table order. The card whose key equals currentTier gets a
        // tier-coloured border, a tinted background and a status label. Every other card uses the
        // line brush and a neutral background.
        MembershipTierItems.ItemsSource = MembershipTiers.Select((tier, index) =>
        {
            var brush = GetMembershipBrush(tier.Key);
            var isCurrent = tier.Key == currentTier;
            var background = isCurrent
                ? new SolidColorBrush(tier.Key switch
                {
                    "premium" => Color.FromRgb(0x13, 0x26, 0x36),
                    "top" => Color.FromRgb(0x34, 0x2C, 0x19),
                    _ => Color.FromRgb(0x23, 0x26, 0x2A)
                })
                : new SolidColorBrush(Color.FromRgb(0x18, 0x1A, 0x1D));
            return new MembershipTierItem(
                tier.Name,
                tier.Price,
                tier.Benefits,
                GetMembershipIcon(tier.Key),
                brush,
                brush,
                isCurrent ? brush : lineBrush,
                background,
                isCurrent ? "当前用户" : string.Empty);
        }).ToList();
    }

    internal static Brush GetMembershipBrush(string? tier) => tier?.Trim().ToLowerInvariant() switch
    {
        "premium" => new SolidColorBrush(Color.FromRgb(0x72, 0xC5, 0xFF)),
        "top" => new SolidColorBrush(Color.FromRgb(0xFF, 0xD4, 0x74)),
        _ => new SolidColorBrush(Color.FromRgb(0xF3, 0xEF, 0xE5))
    };

    internal static MembershipIconVisual GetMembershipIcon(string? tier)
    {
        // Matching ignores case and whitespace. Null or any unknown tier maps to icon 0, so the
        // array index is always in range.
        var index = tier?.Trim().ToLowerInvariant() switch
        {
            "premium" => 1,
            "top" => 2,
            _ => 0
        };
        return new MembershipIconVisual(MembershipIconSources[index]);
    }

    private static string NormalizeMembershipTier(string? tier, bool isMonthlyMember)
    {
        // Not being a member outranks any stored tier: a non-member whose tier says top still
        // counts as "none".
        if (!isMonthlyMember)
        {
            return "none";
        }
        // For a member, anything other than "top", including null or blank, is treated as premium.
        return string.Equals(tier?.Trim(), "top", StringComparison.OrdinalIgnoreCase) ? "top" : "premium";
    }

    private static string GetMembershipName(string tier) => tier switch
    {
        "premium" => "尊享月卡用户",
        "top" => "顶赞月卡用户",
        _ => "普通用户"
    };

    private async void Section_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the named panels are assigned.
        // Returning here avoids touching null fields.
        if (OverviewPanel is null)
        {
            return;
        }

        // A button with no string Tag falls back to the overview section.
        var section = (sender as RadioButton)?.Tag as string ?? "overview";
        _activeSection = section;
        OverviewPanel.Visibility = section == "overview" ? Visibility.Visible : Visibility.Collapsed;
        BindingPanel.Visibility = section == "binding" ? Visibility.Visible : Visibility.Collapsed;
        LoginPanel.Visibility = section == "login" ? Visibility.Visible : Visibility.Collapsed;
        SecurityPanel.Visibility = section == "security" ? Visibility.Visible : Visibility.Collapsed;

        // Entering the binding tab loads data only the first time. The refresh button and the poll
        // force later reloads.
        if (section == "binding")
        {
            await RefreshGameBindingStateAsync();
        }
    }

    private void OpenMonthly_Click(object sender, RoutedEventArgs e)
    {
        NavigateToWalletRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RenewMonthly_Click(object sender, RoutedEventArgs e)
    {
        NavigateToWalletRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpgradeTop_Click(object sender, RoutedEventArgs e)
    {
        var window = new TopUpgradeWindow
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    private void ApplyAccountProfile(AccountUser user)
    {
        _user = user;
        // A Local or Unspecified value is converted to UTC so the countdown can compare it with
        // UtcNow. A null expiry stays null, and the countdown then shows the not-opened state.
        _monthlyExpiresAtUtc = user.MonthlyExpiresAt?.ToUniversalTime();
        var tier = NormalizeMembershipTier(user.MonthlyTier, user.IsMonthlyMember);
        var tierBrush = GetMembershipBrush(tier);
        OverviewUserTypeText.Text = GetMembershipName(tier);
        OverviewUserTypeText.Foreground = tierBrush;
        // The date is shown in local time. A member with no expiry date shows "-" after the
        // prefix.
        OverviewMonthlyStatusText.Text = user.IsMonthlyMember ? "有效至 " + FormatDateOnly(user.MonthlyExpiresAt) : "未开通";
        OverviewMonthlyStatusText.Foreground = user.IsMonthlyMember ? tierBrush : (Brush)FindResource("MutedBrush");
        OpenMonthlyButton.Visibility = user.IsMonthlyMember ? Visibility.Collapsed : Visibility.Visible;
        RenewMonthlyButton.Visibility = user.IsMonthlyMember ? Visibility.Visible : Visibility.Collapsed;
        // Cards are rebuilt from the normalized tier, so a non-member highlights the free tier.
        ConfigureMembershipCards(tier);
        UpdateMonthlyCountdown();
        // Started only while expiry is still ahead. UpdateMonthlyCountdown has already drawn the
        // first value, and each tick redraws it.
        if (user.IsMonthlyMember && _monthlyExpiresAtUtc is not null && _monthlyExpiresAtUtc.Value > DateTime.UtcNow)
        {
            _monthlyCountdownTimer.Start();
        }
    }

    private void ReturnLobby_Click(object sender, RoutedEventArgs e)
    {
        NavigateToLobbyRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var currentPassword = CurrentPasswordBox.Password;
        var secondaryPassword = SecondaryPasswordBox.Password;
        var newPassword = NewPasswordBox.Password;

        // Checks run in this order and the first failure wins. The current password only needs to
        // be non-empty, while the other two have length limits. The confirmation is compared last,
        // by exact string equality.
        if (string.IsNullOrEmpty(currentPassword)
            || string.IsNullOrEmpty(secondaryPassword)
            || string.IsNullOrEmpty(newPassword))
        {
            ShowPasswordStatus("请输入当前密码、二级密码和新密码", true);
            return;
        }
        if (secondaryPassword.Length is < 6 or > 32)
        {
            ShowPasswordStatus("二级密码长度需要为 6 至 32 位", true);
            return;
        }
        if (newPassword.Length is < 6 or > 64)
        {
            ShowPasswordStatus("新密码长度需要为 6 至 64 位", true);
            return;
        }
        if (newPassword != ConfirmPasswordBox.Password)
        {
            ShowPasswordStatus("两次输入的新密码不一致", true);
            return;
        }

        // Disables every field and the button so the inputs cannot change during the request. The
        // finally block restores them on every outcome.
        SetBusy(true);
        try
        {
            await _accountService.ChangePasswordAsync(currentPassword, secondaryPassword, newPassword);
            // Saved credentials are rewritten only if they belong to this user (compared ignoring
            // case). Otherwise, another account's saved password would be replaced.
            var remembered = _accountService.LoadRememberedCredentials();
            if (remembered is not null
                && string.Equals(remembered.Username, _user.Username, StringComparison.OrdinalIgnoreCase))
            {
                _accountService.SaveRememberedCredentials(_user.Username, newPassword);
            }
            // The fields are cleared only on success. On failure, the user keeps what they typed.
            CurrentPasswordBox.Clear();
            SecondaryPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            ShowPasswordStatus("密码修改成功，其他设备已退出登录", false);
        }
        catch (AccountServiceException ex)
        {
            ShowPasswordStatus(ex.Message, true);
        }
        catch (HttpRequestException)
        {
            ShowPasswordStatus("无法连接账号服务器", true);
        }
        catch (TaskCanceledException)
        {
            ShowPasswordStatus("账号服务器响应超时", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Only the flag is set; no controls are disabled. LoggedOut is raised only if LogoutAsync
        // completes without throwing.
        _busy = true;
        try
        {
            await _accountService.LogoutAsync();
            LoggedOut?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _busy = false;
        }
    }

    private void SetBusy(bool busy)
    {
        // The same flag also blocks Logout_Click while a password change is running.
        _busy = busy;
        CurrentPasswordBox.IsEnabled = !busy;
        SecondaryPasswordBox.IsEnabled = !busy;
        NewPasswordBox.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
        ChangePasswordButton.IsEnabled = !busy;
        ChangePasswordButton.Content = busy ? "提交中..." : "修改密码";
    }

    private void ShowPasswordStatus(string message, bool isError)
    {
        PasswordStatusText.Text = message;
        PasswordStatusText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x94))
            : (Brush)FindResource("AccentBrush");
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Enter in any password box goes through the same handler, so its busy check and
        // validation apply too. Handled stops the key from travelling further up the tree.
        ChangePassword_Click(sender, e);
        e.Handled = true;
    }

    private static string FormatTime(DateTime value)
    {
        // An unset DateTime (default) shows as "-". Any other value is converted to local time
        // before formatting.
        return value == default ? "-" : value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    private static string FormatDateOnly(DateTime? value)
    {
        // Null shows as "-". Otherwise the value is converted to local time and only the date is
        // kept.
        return value?.ToLocalTime().ToString("yyyy-MM-dd") ?? "-";
    }

    /// <summary>
    /// Static description of one tier. ConfigureMembershipCards turns it into a MembershipTierItem
    /// with its brushes and icon.
    /// </summary>
    private sealed record MembershipTierDefinition(
        string Key,
        string Name,
        string Price,
        IReadOnlyList<MembershipBenefitRow> Benefits);

    private sealed record MembershipBenefitRow(string Label, string Value);

    /// <summary>
    /// One card as bound to MembershipTierItems. Accent and BenefitBrush receive the same tier
    /// brush, and BorderBrush differs only for the current tier.
    /// </summary>
    private sealed record MembershipTierItem(
        string Name,
        string Price,
        IReadOnlyList<MembershipBenefitRow> Benefits,
        MembershipIconVisual Icon,
        Brush Accent,
        Brush BenefitBrush,
        Brush BorderBrush,
        Brush Background,
        string StatusText);
}
