using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Jalnetia.Network.LegendPlatform;

public partial class App : Application
{
    private static readonly bool EnforceClientIntegrity =
#if RELEASE
        true;
#else
        false;
#endif
    private const string SingleInstanceMutexName = @"Local\Jalnetia.Network.LegendPlatform.Win7";
    private const string SingleInstanceActivationEventName = @"Local\Jalnetia.Network.LegendPlatform.Win7.Activate";
    private const int SwRestore = 9;

    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _activationEvent;
    private RegisteredWaitHandle? _activationWait;
    private bool _duplicateLaunchNoticeVisible;

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (EnforceClientIntegrity)
        {
            IntegrityCheckResult integrity = ClientIntegrityVerifier.Verify();
            if (!integrity.Success)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                PlatformDialog.Show(
                    $"客户端完整性校验失败，程序已停止运行。\n\n{integrity.Message}\n\n请重新下载官方客户端。",
                    "客户端安全校验",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }
        }

        if (ClientUpdateService.IsApplyMode(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ClientUpdateService.ApplyPreparedUpdate(e.Args);
            Shutdown();
            return;
        }

        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            SignalRunningInstance();
            Shutdown();
            return;
        }

        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SingleInstanceActivationEventName);
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            _activationEvent,
            ActivationRequested,
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _activationWait?.Unregister(null);
        _activationWait = null;

        _activationEvent?.Dispose();
        _activationEvent = null;

        if (_singleInstanceMutex is not null)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    private void ActivationRequested(object? state, bool timedOut)
    {
        if (timedOut || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, ShowDuplicateLaunchNotice);
    }

    private void ShowDuplicateLaunchNotice()
    {
        if (MainWindow is not Window mainWindow)
        {
            return;
        }

        if (mainWindow is MainWindow loadedWindow)
        {
            loadedWindow.RestoreFromTray();
        }
        else
        {
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.WindowState = WindowState.Normal;
            }
            mainWindow.Show();
        }

        IntPtr handle = new WindowInteropHelper(mainWindow).Handle;
        ShowWindowAsync(handle, SwRestore);
        mainWindow.Activate();
        SetForegroundWindow(handle);

        if (_duplicateLaunchNoticeVisible)
        {
            return;
        }

        _duplicateLaunchNoticeVisible = true;
        try
        {
            DuplicateLaunchWindow notice = new()
            {
                Owner = mainWindow
            };
            notice.ShowDialog();
        }
        finally
        {
            _duplicateLaunchNoticeVisible = false;
        }
    }

    private static void SignalRunningInstance()
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (EventWaitHandle.TryOpenExisting(SingleInstanceActivationEventName, out EventWaitHandle? activationEvent))
            {
                using (activationEvent)
                {
                    activationEvent.Set();
                }
                return;
            }

            Thread.Sleep(50);
        }
    }
}
