/*
 * The main window shows one of three areas at a time: the game lobby, the login, register and
 * reset form, or a hosted view such as the treasure pavilion, wallet or personal center. On load
 * it shows the stored catalog, refreshes it, may show the announcement, and then tries a saved
 * session before remembered credentials. The signed-in user in _user is the shared state: only
 * ApplyUser sets it and each game's favourite mark, and account views open only after a fresh
 * profile read. Closing follows a stored preference that either hides the window to a tray icon or
 * exits, and ExitApplication bypasses that preference. CoverImageConverter turns cover URLs into
 * images for the lobby list.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Jalnetia.Network.LegendPlatform;

public partial class MainWindow : Window
{
    private readonly AccountService _accountService = new();
    /// <summary>
    /// RefreshAsync is given this object and its result is not kept, so the settings and games read
    /// after the refresh depend on this same instance being updated.
    /// </summary>
    private readonly PlatformData _data = PlatformDataStore.Load();
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// Null while signed out. The field is assigned only in ApplyUser, so the header name and the
    /// favourite marks stay in step with it.
    /// </summary>
    private AccountUser? _user;
    /// <summary>
    /// Holds the Tag of the checked mode button. Submit_Click runs register or reset for those two
    /// values and treats anything else as login.
    /// </summary>
    private string _loginMode = "login";
    /// <summary>
    /// Set before a close that must really end the app, so Window_Closing lets it through instead
    /// of asking or hiding to the tray.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        // The tray menu and a double-click on the icon still work while the window is hidden, so
        // they are the way back to it and the way to quit from the tray.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示主界面", null, (_, _) => RestoreFromTray());
        menu.Items.Add("退出", null, (_, _) => ExitApplication());
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "传奇平台",
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    public void RestoreFromTray()
    {
        Show();
        // A minimized window is restored as well, so that Activate brings it forward where it can
        // be seen.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    public void ExitApplication()
    {
        // The flag is set before Close so that Window_Closing skips the preference. The icon is
        // disposed so that it leaves the tray when the app exits.
        _exiting = true;
        _trayIcon.Dispose();
        Close();
    }

    /// <summary>
    /// Stored data shows first; the catalog refresh, the announcement and the sign-in follow in
    /// that order.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ApplySettings();
        ShowLobby();
        // After the refresh, the button captions and the lobby list are rebuilt from the same
        // _data so they show whatever the refresh changed.
        await PlatformDataStore.RefreshAsync(_data);
        ApplySettings();
        ShowLobby();
        if (!AnnouncementPreferenceService.IsSuppressedToday())
            ShowAnnouncement();

        // A restored session takes precedence over remembered credentials and skips the login form
        // entirely.
        var user = await _accountService.RestoreSessionAsync();
        if (user is not null)
        {
            ApplyUser(user);
            return;
        }

        // Remembered credentials only fill the form and tick remember. They are submitted
        // automatically only when the AutoLogin setting is on.
        var remembered = _accountService.LoadRememberedCredentials();
        if (remembered is not null)
        {
            UsernameBox.Text = remembered.Username;
            PasswordInput.Password = remembered.Password;
            RememberBox.IsChecked = true;
            if (_data.Settings.AutoLogin)
            {
                await SubmitLoginFormAsync();
                // SignedIn sets _user only on success. A failed attempt, such as a stale stored
                // password, leaves its message in LoginStatusText and falls through to the login
                // form.
                if (_user is not null)
                    return;
            }
        }
        ShowContent(LoginPanel);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // ExitApplication sets _exiting before it calls Close, so that close always goes through
        // without asking.
        if (_exiting)
            return;

        var preference = ClosePreferenceService.Load();
        // With Ask, dismissing the choice dialog without a true result cancels the close. The
        // choice is saved only when the user ticks remember, so otherwise Ask stays stored and the
        // dialog appears again next time.
        if (preference == ClosePreference.Ask)
        {
            var choice = new CloseChoiceWindow { Owner = this };
            if (choice.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }
            preference = choice.SelectedPreference;
            if (choice.RememberChoice)
                ClosePreferenceService.Save(preference);
        }

        // Hiding cancels the close and keeps the tray icon visible, which lets RestoreFromTray
        // bring the window back.
        if (preference == ClosePreference.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Any other preference lets the close proceed. The icon is disposed here because this path
        // does not go through ExitApplication.
        _exiting = true;
        _trayIcon.Dispose();
    }

    private void ApplySettings()
    {
        // The captions come from the settings, which is why this runs again after the catalog
        // refresh.
        OfficialGroupButton.Content = _data.Settings.OfficialGroupLabel;
        CustomerServiceButton.Content = _data.Settings.CustomerServiceLabel;
    }

    /// <summary>
    /// Null means signed out; every game's favourite mark follows the user's list.
    /// </summary>
    private void ApplyUser(AccountUser? user)
    {
        _user = user;
        // The username is shown through PhoneNumberDisplayFormatter.Mask. A signed-out window
        // shows the fixed not-signed-in label instead.
        UserNameText.Text = user is null ? "未登录" : PhoneNumberDisplayFormatter.Mask(user.Username);
        // When signed out, user?.FavoriteGameIds gives null, and null == true is false, so every
        // mark is cleared.
        foreach (var game in _data.Games)
            game.IsFavorite = user?.FavoriteGameIds.Contains(game.Id) == true;
    }

    private void ShowContent(FrameworkElement content)
    {
        // Exactly one of the three areas is left visible. Passing any other element collapses all
        // three.
        LobbyPanel.Visibility = content == LobbyPanel ? Visibility.Visible : Visibility.Collapsed;
        LoginPanel.Visibility = content == LoginPanel ? Visibility.Visible : Visibility.Collapsed;
        ViewHost.Visibility = content == ViewHost ? Visibility.Visible : Visibility.Collapsed;
        // Dropping the hosted view unloads it, which stops its timers.
        if (content != ViewHost)
            ViewHost.Content = null;
    }

    private void ShowView(UIElement view)
    {
        // Replacing the content takes the previous view out of the tree, which unloads it just as
        // clearing the content in ShowContent does.
        ViewHost.Content = view;
        ShowContent(ViewHost);
    }

    private void ShowLobby()
    {
        // The trimmed query is matched as a case-insensitive substring of SearchText, and disabled
        // games are left out. A blank query matches every enabled game because Contains of an
        // empty string is true; for example, "  abc " becomes "abc".
        var query = SearchBox.Text.Trim();
        // A new list is built on each call, so the list control is rebound rather than updated in
        // place.
        GameList.ItemsSource = _data.Games
            .Where(game => game.Enabled && game.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(game => game.SortOrder)
            .ToList();
        ShowContent(LobbyPanel);
    }

    private void ShowAnnouncement()
    {
        // The dialog is modal. Suppression for today is stored only when the user ticks it, and
        // only Window_Loaded checks it, so the Announcement button always shows the dialog.
        var window = new AnnouncementWindow(_data.Settings.Announcement, _data.Settings) { Owner = this };
        window.ShowDialog();
        if (window.SuppressForToday)
            AnnouncementPreferenceService.SuppressToday();
    }

    private static void OpenLink(string url)
    {
        // A false result from OpenFallbackUrl is treated as an unset link, and a notice is shown
        // instead of opening anything.
        if (!ClientUpdateService.OpenFallbackUrl(url))
            PlatformDialog.Show("该链接尚未设置。", "传奇平台", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Turns the account and network failures the forms expect into a message. HttpClient reports a
    /// timeout as TaskCanceledException. Any other exception gives null, so the catch filters that
    /// call this method let it propagate.
    /// </summary>
    private static string? AccountErrorMessage(Exception ex) => ex switch
    {
        AccountServiceException accountError => accountError.Message,
        HttpRequestException => "无法连接账号服务器",
        TaskCanceledException => "账号服务器响应超时",
        _ => null
    };

    /// <summary>
    /// Every change to the text rebuilds the filtered list and also switches back to the lobby from
    /// the login form or a hosted view.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ShowLobby();

    private void NavLobby_Click(object sender, RoutedEventArgs e) => ShowLobby();

    /// <summary>
    /// A new view is built on each click, and ShowView unloads the one it replaces.
    /// </summary>
    private void NavTreasure_Click(object sender, RoutedEventArgs e) => ShowView(new TreasurePavilionView());

    private async void NavWallet_Click(object sender, RoutedEventArgs e) => await OpenWalletAsync();

    private async void NavPersonalCenter_Click(object sender, RoutedEventArgs e) => await OpenPersonalCenterAsync();

    private void OfficialGroup_Click(object sender, RoutedEventArgs e) => OpenLink(_data.Settings.OfficialGroupUrl);

    private void CustomerService_Click(object sender, RoutedEventArgs e) => OpenLink(_data.Settings.CustomerServiceUrl);

    private void DropRate_Click(object sender, RoutedEventArgs e) => OpenLink(_data.Settings.DropRateBrowserUrl);

    private void OfficialWebsite_Click(object sender, RoutedEventArgs e) => OpenLink(_data.Settings.OfficialWebsiteUrl);

    private void Announcement_Click(object sender, RoutedEventArgs e) => ShowAnnouncement();

    private void Settings_Click(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// The factory runs only after OpenAccountViewAsync has a refreshed user. The view's
    /// AccountUpdated event feeds ApplyUser, so the header and the favourite marks follow changes
    /// made in the wallet, and recharge requests go through OpenLink.
    /// </summary>
    private Task OpenWalletAsync() => OpenAccountViewAsync(user =>
    {
        var view = new WalletView(user, _accountService, _data.Settings.SelfServiceUrl);
        view.AccountUpdated += ApplyUser;
        view.SelfServiceRechargeRequested += OpenLink;
        return view;
    });

    /// <summary>
    /// Logging out in this view clears the user and shows the login form. Its lobby and wallet
    /// requests reuse the side navigation, so the wallet also gets a fresh profile read.
    /// </summary>
    private Task OpenPersonalCenterAsync() => OpenAccountViewAsync(user =>
    {
        var view = new PersonalCenterView(user, _accountService, _data.Settings.SelfServiceUrl);
        view.LoggedOut += (_, _) =>
        {
            ApplyUser(null);
            ShowContent(LoginPanel);
        };
        view.NavigateToLobbyRequested += (_, _) => ShowLobby();
        view.NavigateToWalletRequested += async (_, _) => await OpenWalletAsync();
        return view;
    });

    /// <summary>
    /// The view gets a freshly read user; signed out, or a session the server no longer knows,
    /// shows the login form instead.
    /// </summary>
    private async Task OpenAccountViewAsync(Func<AccountUser, UIElement> createView)
    {
        if (_user is null)
        {
            ShowContent(LoginPanel);
            return;
        }

        AccountUser? user;
        try
        {
            // Only account and network errors are caught and reported. In that case the current
            // area stays on screen and _user is left unchanged.
            user = await _accountService.RefreshProfileAsync();
        }
        catch (Exception ex) when (AccountErrorMessage(ex) is { } message)
        {
            PlatformDialog.Show(message, "传奇平台", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // ApplyUser also runs for null, which signs the window out and clears every favourite mark
        // before the login form is shown.
        ApplyUser(user);
        if (user is null)
            ShowContent(LoginPanel);
        else
            ShowView(createView(user));
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the game it belongs to. A click from a button without a game is
        // ignored.
        if (sender is not Button { Tag: GameEntry game })
            return;
        if (_user is null)
        {
            ShowContent(LoginPanel);
            return;
        }

        try
        {
            // The flipped current mark is sent, and the user returned by the server is applied,
            // which resets every game's mark and not only this one. On an error the mark stays as
            // it was.
            ApplyUser(await _accountService.SetFavoriteAsync(game.Id, !game.IsFavorite));
        }
        catch (Exception ex) when (AccountErrorMessage(ex) is { } message)
        {
            PlatformDialog.Show(message, "收藏", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GameEntry game })
            return;

        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // the handler can set the status text directly.
        var progress = new Progress<ClientUpdateProgress>(update =>
        {
            var speed = ClientUpdateService.FormatProgressText(update);
            // The text from FormatProgressText is appended after four spaces only when it is not
            // blank; otherwise only the status shows.
            LobbyStatusText.Text = string.IsNullOrWhiteSpace(speed) ? update.Status : $"{update.Status}    {speed}";
        });
        try
        {
            await GameLauncher.StartAsync(game, game.SetLauncherRunning, progress);
            LobbyStatusText.Text = $"{game.Title}已启动";
        }
        catch (Exception ex)
        {
            // Unlike the account handlers, this catches every exception and shows its message in
            // the lobby status line rather than in a dialog.
            LobbyStatusText.Text = $"{game.Title}启动失败：{ex.Message}";
        }
    }

    /// <summary>
    /// The login mode is checked in XAML, so this first fires before the form below it exists;
    /// the null check skips that call.
    /// </summary>
    private void LoginMode_Checked(object sender, RoutedEventArgs e)
    {
        if (SubmitButton is null || sender is not RadioButton { Tag: string mode } button)
            return;

        // The mode comes from the button's Tag. Register asks for a phone number and shows the SMS
        // code row, reset relabels the password as the new one, and only login shows remember and
        // labels the secondary password as optional.
        _loginMode = mode;
        UsernameLabel.Text = mode == "register" ? "手机号" : "账号";
        SmsCodePanel.Visibility = mode == "register" ? Visibility.Visible : Visibility.Collapsed;
        PasswordLabel.Text = mode == "reset" ? "新密码" : "密码";
        SecondaryPasswordLabel.Text = mode == "login" ? "二级密码（选填）" : "二级密码";
        RememberBox.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
        // The submit button takes the checked mode button's caption, and any old status message is
        // cleared.
        SubmitButton.Content = button.Content;
        LoginStatusText.Text = string.Empty;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        switch (_loginMode)
        {
            case "register":
                await SubmitRegisterFormAsync();
                break;
            case "reset":
                await SubmitResetFormAsync();
                break;
            default:
                await SubmitLoginFormAsync();
                break;
        }
    }

    private async Task SubmitLoginFormAsync()
    {
        // Only the username is trimmed; the passwords are used exactly as typed.
        var username = UsernameBox.Text.Trim();
        var password = PasswordInput.Password;
        var secondaryPassword = SecondaryPasswordInput.Password;
        var remember = RememberBox.IsChecked == true;
        // An empty username or password stops here without calling the server, but the secondary
        // password may be empty.
        if (username.Length == 0 || password.Length == 0)
        {
            LoginStatusText.Text = "请输入账号和密码";
            return;
        }

        await RunFormActionAsync(SubmitButton, async () =>
        {
            // An empty secondary password is sent as null rather than as an empty string.
            var user = await _accountService.LoginAsync(username, password, remember,
                secondaryPassword.Length == 0 ? null : secondaryPassword);
            // Saving or clearing remembered credentials happens only after a successful login,
            // because a failure throws before this point.
            if (remember)
                _accountService.SaveRememberedCredentials(username, password);
            else
                _accountService.ClearRememberedCredentials();
            SignedIn(user);
        });
    }

    private async Task SubmitRegisterFormAsync()
    {
        var phoneNumber = UsernameBox.Text.Trim();
        var smsCode = SmsCodeBox.Text.Trim();
        var password = PasswordInput.Password;
        var secondaryPassword = SecondaryPasswordInput.Password;
        // All four fields are required for registration, unlike login, where the secondary
        // password may be left out.
        if (phoneNumber.Length == 0 || smsCode.Length == 0 || password.Length == 0 || secondaryPassword.Length == 0)
        {
            LoginStatusText.Text = "请输入手机号、验证码、密码和二级密码";
            return;
        }

        await RunFormActionAsync(SubmitButton, async () =>
            SignedIn(await _accountService.RegisterAsync(phoneNumber, password, secondaryPassword, false, smsCode)));
    }

    private async Task SubmitResetFormAsync()
    {
        var username = UsernameBox.Text.Trim();
        var newPassword = PasswordInput.Password;
        var secondaryPassword = SecondaryPasswordInput.Password;
        if (username.Length == 0 || newPassword.Length == 0 || secondaryPassword.Length == 0)
        {
            LoginStatusText.Text = "请输入账号、二级密码和新密码";
            return;
        }

        await RunFormActionAsync(SubmitButton, async () =>
        {
            await _accountService.ResetPasswordWithSecondaryAsync(username, secondaryPassword, newPassword);
            // Checking the login button runs LoginMode_Checked synchronously, which clears the
            // status text, so the success message has to be set after it.
            LoginModeButton.IsChecked = true;
            LoginStatusText.Text = "密码已重置，请使用新密码登录";
        });
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var phoneNumber = UsernameBox.Text.Trim();
        if (phoneNumber.Length == 0)
        {
            LoginStatusText.Text = "请输入手机号";
            return;
        }

        // Uses the same busy and error handling as the forms, but it disables the send button
        // instead of submit. The phone number is only checked for being empty.
        await RunFormActionAsync(SendCodeButton, async () =>
        {
            await _accountService.SendRegistrationCodeAsync(phoneNumber);
            LoginStatusText.Text = "验证码已发送";
        });
    }

    private async Task RunFormActionAsync(Button button, Func<Task> action)
    {
        // The button stays disabled while the action runs so that it cannot be pressed twice. The
        // finally block re-enables it even when the action throws.
        button.IsEnabled = false;
        LoginStatusText.Text = string.Empty;
        try
        {
            await action();
        }
        catch (Exception ex) when (AccountErrorMessage(ex) is { } message)
        {
            LoginStatusText.Text = message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void SignedIn(AccountUser user)
    {
        // The secret fields are cleared, but the username stays in its box. The lobby then shows
        // with the new user's favourite marks.
        PasswordInput.Clear();
        SecondaryPasswordInput.Clear();
        SmsCodeBox.Clear();
        ApplyUser(user);
        ShowLobby();
    }
}

/// <summary>
/// A cover shows from the image cache; on a miss the download is queued and the URL itself is
/// shown meanwhile.
/// </summary>
public sealed class CoverImageConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than an absolute URL string shows no cover.
        if (value is not string url || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        // GetCachedPath gives null on a miss. A hit is a local path, which is turned into a file
        // URI so the cached copy loads instead of the remote one.
        var cached = RemoteImageCache.GetCachedPath(url);
        if (cached is null)
            RemoteImageCache.QueueDownload(url);
        try
        {
            return new BitmapImage(cached is null ? uri : new Uri(cached));
        }
        catch (NotSupportedException)
        {
            // A cached file that is not an image shows no cover.
            return null;
        }
    }

    /// <summary>
    /// The converter is one-way, so binding a value back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
