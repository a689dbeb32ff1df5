/*
 * Keeps user toggles in one in-memory object, loaded from feature_flags.json in the data directory
 * when the class is first used. After each change the whole object is written back. Every setter
 * goes through Set, which assigns the value, saves, then raises Changed so listeners can refresh.
 * Smoke builds read ConnectOnLaunch and AutoUpdateCheck as false and ignore writes to them,
 * without changing the stored values. A missing or unreadable file gives the defaults in Dto.
 */
using System.IO;
using System.Text.Json;
using AlviZa.Build;

namespace AlviZa.Services;

/// <summary>
/// User toggles mirrored between the settings page and the tray menu.
/// Live now: ConfirmDisconnect, ConnectOnLaunch, AutoSelectFastest, plus
/// the policy layer: Block screen capture, Keep screen on, Sounds,
/// Minimize-to-tray, Kill-switch (firewall enforcement).
/// </summary>
public static class FeatureFlags
{
    /// <summary>
    /// Indentation only makes the saved file readable; Load deserializes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly Dto _flags = Load();
    /// <summary>
    /// Named File, so the methods below write System.IO.File to reach the file API; the path is
    /// rebuilt on each access.
    /// </summary>
    private static string File => Path.Combine(AppPaths.DataDir, "feature_flags.json");

    /// <summary>
    /// Raised after the save on the thread that set the property, even when the new value equals
    /// the old one.
    /// </summary>
    public static event Action? Changed;

    public static bool ConfirmDisconnect
    {
        get => _flags.ConfirmDisconnect;
        set { Set(b => _flags.ConfirmDisconnect = b, value); }
    }

    public static bool ConnectOnLaunch
    {
        // Smoke build must never auto-connect against production nodes.
        get => !BuildIdentity.IsSmoke && _flags.ConnectOnLaunch;
        // In smoke builds this setter does nothing: no save and no Changed event.
        set { if (!BuildIdentity.IsSmoke) Set(b => _flags.ConnectOnLaunch = b, value); }
    }

    public static bool AutoSelectFastest
    {
        get => _flags.AutoSelectFastest;
        set { Set(b => _flags.AutoSelectFastest = b, value); }
    }

    public static bool AutoUpdateCheck
    {
        get => !BuildIdentity.IsSmoke && _flags.AutoUpdateCheck;
        set { if (!BuildIdentity.IsSmoke) Set(b => _flags.AutoUpdateCheck = b, value); }
    }

    public static bool BlockScreenCapture
    {
        get => _flags.BlockScreenCapture;
        set { Set(b => _flags.BlockScreenCapture = b, value); }
    }

    public static bool KeepScreenOn
    {
        get => _flags.KeepScreenOn;
        set { Set(b => _flags.KeepScreenOn = b, value); }
    }

    public static bool ConnectSound
    {
        get => _flags.ConnectSound;
        set { Set(b => _flags.ConnectSound = b, value); }
    }

    public static bool MinimizeToTrayOnClose
    {
        get => _flags.MinimizeToTrayOnClose;
        set { Set(b => _flags.MinimizeToTrayOnClose = b, value); }
    }

    public static bool KillSwitch
    {
        get => _flags.KillSwitch;
        set { Set(b => _flags.KillSwitch = b, value); }
    }

    public static bool KillSwitchAllowLocalNetwork
    {
        get => _flags.KillSwitchAllowLocalNetwork;
        set { Set(b => _flags.KillSwitchAllowLocalNetwork = b, value); }
    }

    /// <summary>
    /// Set does not compare old and new values, and it rewrites every setting, not just the one
    /// that changed.
    /// </summary>
    private static void Set(Action<bool> assign, bool value)
    {
        assign(value);
        Save();
        Changed?.Invoke();
    }

    private static Dto Load()
    {
        try
        {
            // A file holding JSON null falls back to defaults, and properties missing from the
            // file keep the Dto initializer values.
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<Dto>(System.IO.File.ReadAllText(File)) ?? new Dto();
        }
        catch { }
        return new Dto();
    }

    private static void Save()
    {
        // Write failures are swallowed, so the value in memory stays changed while the file keeps
        // its old contents until the next successful save.
        try { System.IO.File.WriteAllText(File, JsonSerializer.Serialize(_flags, Json)); } catch { }
    }

    /// <summary>
    /// Its initializers set the first-run defaults: AutoUpdateCheck, MinimizeToTrayOnClose and
    /// KillSwitchAllowLocalNetwork start true, and the rest start false.
    /// </summary>
    private sealed class Dto
    {
        public bool ConfirmDisconnect { get; set; }
        public bool ConnectOnLaunch { get; set; }
        public bool AutoSelectFastest { get; set; }
        public bool AutoUpdateCheck { get; set; } = true;
        public bool BlockScreenCapture { get; set; }
        public bool KeepScreenOn { get; set; }
        public bool ConnectSound { get; set; }
        public bool MinimizeToTrayOnClose { get; set; } = true;
        public bool KillSwitch { get; set; }
        public bool KillSwitchAllowLocalNetwork { get; set; } = true;
    }
}
