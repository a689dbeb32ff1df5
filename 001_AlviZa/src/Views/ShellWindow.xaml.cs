using System.Windows;

namespace AlviZa.Views;

/// <summary>The main window: the route buttons, the plan line and the current route's view.</summary>
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }
}
