/*
 * Enforces one running instance per user through a named mutex, builds the shell window over one
 * MainViewModel, and ties app-wide behaviour to it: a tray menu that mirrors the feature flags,
 * hiding to the tray on close, a connect sound and a keep-display-on request. A second launch
 * finds the mutex taken, sets a named event and shuts down. The first instance waits on that event
 * on a thread-pool thread and posts a show request to the dispatcher. Flag and view-model handlers
 * also post their work to the dispatcher before touching the tray menu or the execution state.
 * OnExit frees what OnStartup acquired.
 */
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using AlviZa.Build;
using AlviZa.Services;
using AlviZa.Theme;
using AlviZa.ViewModels;
using AlviZa.Views;
using Forms = System.Windows.Forms;

namespace AlviZa;

/// <summary>
/// The start: one instance per user session (a second start signals the first to show
/// its window and exits), the theme applied, the shell window over a MainViewModel.
/// It also carries the live toggles that act on the app as a whole: the tray icon and
/// closing to it (MinimizeToTrayOnClose), the display kept on while connected
/// (KeepScreenOn) and the sound on connect (ConnectSound).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Held only by the first instance from startup until OnExit; null in a launch that exits
    /// early.
    /// </summary>
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    /// <summary>
    /// The registration is re-armed after each signal and stays active until OnExit unregisters it.
    /// </summary>
    private RegisteredWaitHandle? _showWait;
    private MainViewModel? _vm;
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Set only by Quit, so the Closing handler lets the window close instead of hiding it.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// The last connection state seen on the UI thread; it is used to detect the false-to-true edge
    /// and to choose the execution state.
    /// </summary>
    private bool _wasConnected;

    /// <summary>
    /// ES_CONTINUOUS alone clears an earlier request; ES_CONTINUOUS with ES_DISPLAY_REQUIRED keeps
    /// the display on until the next call.
    /// </summary>
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    /// <summary>The toggles the tray menu mirrors (the settings page shows the same).</summary>
    private static readonly (string Label, Func<bool> Get, Action<bool> Set)[] TrayToggles =
    {
        ("Подтверждать отключение", () => FeatureFlags.ConfirmDisconnect, v => FeatureFlags.ConfirmDisconnect = v),
        ("Подключаться при запуске", () => FeatureFlags.ConnectOnLaunch, v => FeatureFlags.ConnectOnLaunch = v),
        ("Сначала самый быстрый сервер", () => FeatureFlags.AutoSelectFastest, v => FeatureFlags.AutoSelectFastest = v),
        ("Kill switch: блокировать трафик вне VPN", () => FeatureFlags.KillSwitch, v => FeatureFlags.KillSwitch = v),
        ("Kill switch: разрешить локальную сеть", () => FeatureFlags.KillSwitchAllowLocalNetwork, v => FeatureFlags.KillSwitchAllowLocalNetwork = v),
        ("Запрещать захват экрана окна", () => FeatureFlags.BlockScreenCapture, v => FeatureFlags.BlockScreenCapture = v),
        ("Не гасить экран при подключении", () => FeatureFlags.KeepScreenOn, v => FeatureFlags.KeepScreenOn = v),
        ("Звук при подключении", () => FeatureFlags.ConnectSound, v => FeatureFlags.ConnectSound = v),
        ("Сворачивать в трей при закрытии", () => FeatureFlags.MinimizeToTrayOnClose, v => FeatureFlags.MinimizeToTrayOnClose = v),
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned true, the mutex is owned only when createdNew is true; otherwise
        // this process must not release it.
        _instanceMutex = new Mutex(true, BuildIdentity.MutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                // The first instance creates the event only after showing its window, so a launch
                // in that gap fails here, the signal is lost, and this launch still exits.
                using var show = EventWaitHandle.OpenExisting(BuildIdentity.ShowEventName);
                show.Set();
            }
            catch { /* the first instance is still starting */ }
            // Nulled so that OnExit, which Shutdown still runs, does not call ReleaseMutex on a
            // mutex this process never owned.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        // The theme is applied before the window is created, so the shell's resources resolve
        // against it.
        ThemeManager.Current.Apply();

        var vm = new MainViewModel();
        _vm = vm;
        var window = new ShellWindow { DataContext = vm };
        MainWindow = window;
        window.Closing += OnMainWindowClosing;
        // Subscribed before StartAsync runs, so the first IsConnected change is not missed.
        vm.PropertyChanged += OnViewModelChanged;
        FeatureFlags.Changed += OnFlagsChanged;
        _tray = CreateTray();
        window.Show();

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, BuildIdentity.ShowEventName);
        // The callback runs on a pool thread, so it only posts ShowMainWindow to the UI
        // dispatcher.
        _showWait = ThreadPool.RegisterWaitForSingleObject(
            _showEvent, (_, _) => Dispatcher.BeginInvoke(new Action(ShowMainWindow)), null, Timeout.Infinite, false);

        // Started last, once the handlers are in place; the task is not awaited, so OnStartup
        // returns at once.
        _ = vm.StartAsync();
    }

    private void ShowMainWindow()
    {
        if (MainWindow is not { } w) return;
        w.Show();
        // Show alone leaves a minimized window minimized, so it is restored to Normal before
        // Activate brings it forward.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    // --- tray ---------------------------------------------------------------

    private Forms.NotifyIcon CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowMainWindow());
        menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var t in TrayToggles)
        {
            // The getter is stored in Tag so OnFlagsChanged can refresh the check marks; items
            // without a Func<bool> Tag, such as Open and Exit, are skipped there.
            var item = new Forms.ToolStripMenuItem(t.Label) { Checked = t.Get(), Tag = t.Get };
            // The click flips the flag, not the mark; the mark follows through
            // FeatureFlags.Changed and OnFlagsChanged.
            item.Click += (_, _) => t.Set(!t.Get());
            menu.Items.Add(item);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => Quit());

        var tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = BuildIdentity.DisplayName,
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowMainWindow();
        return tray;
    }

    /// <summary>MinimizeToTrayOnClose: closing hides the window to the tray; otherwise it quits.</summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        // Returning lets the close go ahead; otherwise the close is cancelled and the window is
        // only hidden, with the tray as the way back.
        if (_quitting || !FeatureFlags.MinimizeToTrayOnClose) return;
        e.Cancel = true;
        MainWindow?.Hide();
    }

    /// <summary>The tray's quit: really shuts down, whatever MinimizeToTrayOnClose says.</summary>
    private void Quit()
    {
        // Set before Shutdown so OnMainWindowClosing does not cancel or hide the window while the
        // app ends.
        _quitting = true;
        Shutdown();
    }

    /// <summary>
    /// The event carries no flag name, so every toggle item is re-read; KeepScreenOn may be the
    /// flag that changed.
    /// </summary>
    private void OnFlagsChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (_tray?.ContextMenuStrip is { } menu)
            foreach (var item in menu.Items.OfType<Forms.ToolStripMenuItem>())
                if (item.Tag is Func<bool> get) item.Checked = get();
        ApplyKeepScreenOn();
    });

    // --- connection-bound toggles ---------------------------------------------

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The ConnectPhase setter raises IsConnected on every phase change, so this can fire
        // repeatedly with the same value.
        if (e.PropertyName != nameof(MainViewModel.IsConnected)) return;
        Dispatcher.BeginInvoke(() =>
        {
            // The value is read when the callback runs, not when the event fired.
            var connected = _vm?.IsConnected == true;
            // The sound plays only on the false-to-true edge: Connecting to Connected plays once,
            // and later Connected notifications find _wasConnected already true.
            if (connected && !_wasConnected && FeatureFlags.ConnectSound)
                SystemSounds.Asterisk.Play();
            _wasConnected = connected;
            ApplyKeepScreenOn();
        });
    }

    /// <summary>KeepScreenOn: the display stays on while connected (set on the UI thread).</summary>
    private void ApplyKeepScreenOn() => SetThreadExecutionState(
        _wasConnected && FeatureFlags.KeepScreenOn ? ES_CONTINUOUS | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);

    /// <summary>
    /// The request is held per thread, so every call is made from the UI thread to replace the same
    /// request.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        // The pool wait is stopped before the event it watches is disposed.
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        if (_instanceMutex != null)
        {
            // Only the first instance gets here with a mutex, and it releases it on the UI thread,
            // the same thread that acquired it in OnStartup.
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
