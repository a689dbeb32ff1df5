/*
 * Shows this assembly's version as major.minor.build, or a dash when no version is found.
 */
using System.Windows.Controls;

namespace AlviZa.Views;

/// <summary>The app's name and version.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        var version = typeof(AboutView).Assembly.GetName().Version;
        VersionText.Text = $"Версия {version?.ToString(3) ?? "—"}";
    }
}
