using System.Windows.Controls;

namespace AlviZa.Views;

/// <summary>Key entry: the key, the activate button and the result line.</summary>
public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
    }
}
