using System.Windows.Controls;

namespace AlviZa.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
