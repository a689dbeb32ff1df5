using System.Threading;
using System.Windows;
using AlviZa.Build;
using AlviZa.Theme;
using AlviZa.ViewModels;
using AlviZa.Views;

namespace AlviZa;

/// <summary>
/// The start: one instance per user session (a second start signals the first to show
/// its window and exits), the theme applied, the shell window over a MainViewModel.
/// </summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _showWait;

    protected override void OnStartup(StartupEventArgs e)
    {
        _instanceMutex = new Mutex(true, BuildIdentity.MutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                using var show = EventWaitHandle.OpenExisting(BuildIdentity.ShowEventName);
                show.Set();
            }
            catch { /* the first instance is still starting */ }
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        ThemeManager.Current.Apply();

        var vm = new MainViewModel();
        var window = new ShellWindow { DataContext = vm };
        MainWindow = window;
        window.Show();

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, BuildIdentity.ShowEventName);
        _showWait = ThreadPool.RegisterWaitForSingleObject(
            _showEvent, (_, _) => Dispatcher.BeginInvoke(new Action(ShowMainWindow)), null, Timeout.Infinite, false);

        _ = vm.StartAsync();
    }

    private void ShowMainWindow()
    {
        if (MainWindow is not { } w) return;
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _showWait?.Unregister(null);
        _showEvent?.Dispose();
        if (_instanceMutex != null)
        {
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
    }
}
