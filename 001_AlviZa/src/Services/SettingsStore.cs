using System.IO;
using System.Text.Json;

namespace AlviZa.Services;

/// <summary>Theme choices kept between runs (see ThemeManager).</summary>
public sealed class AppSettings
{
    public bool IsLight { get; set; }

    /// <summary>Accent preset key; an unknown or empty key falls back to Indigo.</summary>
    public string AccentKey { get; set; } = "";

    public string Skin { get; set; } = "Standard";

    public string ConnectLayout { get; set; } = "Standard";
}

/// <summary>settings.json in <see cref="AppPaths.DataDir"/>.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            // A failed preference write must not interrupt the UI.
        }
    }
}
