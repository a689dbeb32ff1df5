using AlviZa.Builder;
using AlviZa.Models;

namespace AlviZa.ViewModels;

/// <summary>
/// Which route the main window shows.
/// </summary>
public enum Route
{
    Main,
    Pricing,
    Activation,
    Settings,
    About,
    Builder,
}
