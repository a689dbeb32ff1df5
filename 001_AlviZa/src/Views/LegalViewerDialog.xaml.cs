/*
 * Shows one legal section in a window: its title fills the header and window title, its body fills
 * the text.
 */
using System.Windows;
using AlviZa.Services;

namespace AlviZa.Views;

public partial class LegalViewerDialog : Window
{
    public LegalViewerDialog(LegalText.Section section)
    {
        InitializeComponent();
        TitleText.Text = section.Title;
        BodyText.Text = section.Body;
        Title = section.Title; // taskbar/accessibility name
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
