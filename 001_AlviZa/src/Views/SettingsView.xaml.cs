using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AlviZa.Services;

namespace AlviZa.Views;

/// <summary>
/// Theme choices (bound to ThemeManager.Current), the live FeatureFlags toggles and the
/// support logs button.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // The handler is attached only while loaded, so the static event holds no reference to a
        // view that has been unloaded.
        Loaded += (_, _) => FeatureFlags.Changed += OnFlagsChanged;
        Unloaded += (_, _) => FeatureFlags.Changed -= OnFlagsChanged;
    }

    // FeatureFlags has no per-property notification: a change made from the tray menu
    // re-reads every toggle.
    private void OnFlagsChanged() => Dispatcher.BeginInvoke(() =>
    {
        // Only CheckBox children are refreshed, re-reading each IsChecked binding from its source.
        foreach (var box in Toggles.Children.OfType<CheckBox>())
            box.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
    });

    private void OnRevealLogs(object sender, RoutedEventArgs e) => SupportDiagnostics.RevealLogs();
}
