using System.Diagnostics;

namespace AlviZa.Services;

/// <summary>Opens a URL in the user's default browser.</summary>
public static class Browser
{
    public static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* no browser — nothing to open */ }
    }
}
