using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AlviZa.Services;

namespace AlviZa.Views;

/// <summary>The main window: the route buttons, the plan line and the current route's view.</summary>
public partial class ShellWindow : Window
{
    private const uint WDA_NONE = 0x00;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public ShellWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ApplyCaptureBlock();
        FeatureFlags.Changed += OnFlagsChanged;
        Closed += (_, _) => FeatureFlags.Changed -= OnFlagsChanged;
    }

    private void OnFlagsChanged() => Dispatcher.BeginInvoke(ApplyCaptureBlock);

    /// <summary>FeatureFlags.BlockScreenCapture: the window is left out of screen capture.</summary>
    private void ApplyCaptureBlock()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowDisplayAffinity(hwnd, FeatureFlags.BlockScreenCapture ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
}
