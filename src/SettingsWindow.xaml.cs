/*
 * Shows a settings dialog that toggles a per-user Windows startup entry and runs a client update
 * check. The constructor loads the current registry state into the checkbox. Save writes it back
 * through StartupService. The update check asks ClientUpdateService for a result, then does one of
 * three things: reports the client is current, opens a fallback download link, or, after
 * confirmation, runs the online update with progress in the status text and exits the application.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Jalnetia.Network.LegendPlatform;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // The checkbox is ticked whenever any non-blank Run value exists, even one that points at
        // another executable.
        StartWithWindowsBox.IsChecked = StartupService.IsEnabled();
        UpdateStatusText.Text = $"当前版本：{ClientUpdateService.CurrentVersion}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartupService.SetEnabled(StartWithWindowsBox.IsChecked == true);
            // DialogResult is set only after the registry write succeeds, so a thrown error leaves
            // the window open with the warning shown over it.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            PlatformDialog.Show($"无法保存开机自启动设置：\n{ex.Message}", "系统设置", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, which keeps repeated clicks from
        // starting overlapping checks.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "正在连接服务器检查更新...";
        try
        {
            var result = await ClientUpdateService.CheckAsync();
            if (!result.UpdateAvailable)
            {
                UpdateStatusText.Text = $"当前已是最新版本（{result.LatestVersion}）";
                return;
            }

            UpdateStatusText.Text = $"发现新版本 {result.LatestVersion}";
            var notes = string.IsNullOrWhiteSpace(result.ReleaseNotes) ? "服务器未填写更新说明。" : result.ReleaseNotes;
            // When no usable online package is reported, the user is sent straight to the fallback
            // link with the release notes and is not asked to confirm.
            if (!ClientUpdateService.CanUpdateOnline(result))
            {
                OpenFallbackUpdate(result, $"发现新版本 {result.LatestVersion}，但后台尚未配置有效的在线更新包。\n\n{notes}");
                return;
            }

            var choice = PlatformDialog.Show(
                $"发现新版本 {result.LatestVersion}。\n\n{notes}\n\n是否立即在线更新？",
                "检查更新",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (choice != MessageBoxResult.Yes)
                return;

            try
            {
                // Progress<T> is created on the UI thread, so its callbacks run there and can set
                // the text block directly.
                var progress = new Progress<ClientUpdateProgress>(update =>
                {
                    var speed = ClientUpdateService.FormatProgressText(update);
                    UpdateStatusText.Text = string.IsNullOrWhiteSpace(speed)
                        ? update.Status
                        : $"{update.Status}\n{speed}";
                });
                await ClientUpdateService.StartOnlineUpdateAsync(result, progress);
                // Once the online update has completed its call, the app exits through
                // MainWindow.ExitApplication when possible. Otherwise it calls Shutdown.
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.ExitApplication();
                    return;
                }
                Application.Current.Shutdown();
                return;
            }
            catch (Exception ex)
            {
                // Online update failures are handled here and not in the outer catch, so they lead
                // to the fallback link rather than a "check failed" message.
                UpdateStatusText.Text = "在线更新失败，正在使用备用链接...";
                OpenFallbackUpdate(result, $"在线更新失败：\n{ex.Message}");
            }
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "检查更新失败";
            PlatformDialog.Show($"无法检查更新：\n{ex.Message}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private static void OpenFallbackUpdate(ClientUpdateResult result, string reason)
    {
        // Both outcomes show a dialog that begins with the reason. Only the closing sentence
        // depends on whether OpenFallbackUrl returned true.
        if (!ClientUpdateService.OpenFallbackUrl(result.DownloadUrl))
        {
            PlatformDialog.Show($"{reason}\n\n后台尚未配置有效的备用更新链接。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PlatformDialog.Show($"{reason}\n\n已打开备用更新链接。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

public static class StartupService
{
    /// <summary>
    /// Windows launches values under this per-user Run key at sign-in.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JalnetiaNetworkLegendPlatform";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false);
        return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)
            ?? throw new InvalidOperationException("无法打开 Windows 启动项。 ");
        if (!enabled)
        {
            // Passing false makes the delete a no-op when the value is already absent.
            key.DeleteValue(ValueName, false);
            return;
        }

        // The path is quoted so spaces survive command-line parsing. The base-directory path is
        // used only when ProcessPath is null.
        var executablePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Jalnetia.Network.LegendPlatform.exe");
        key.SetValue(ValueName, $"\"{Path.GetFullPath(executablePath)}\"", RegistryValueKind.String);
    }
}
