/*
 * Builds a per-machine id string with a "win-" prefix and caches it for the rest of the process
 * after the first Get. Outside smoke builds it takes the Windows MachineGuid from the registry. If
 * that is missing, and always in smoke builds, it uses an id stored in the device file, creating
 * that file on first use. If the file can't be read or written, a new random id is returned, so it
 * stays the same only until the process exits.
 */
using System.IO;
using Microsoft.Win32;
using AlviZa.Build;

namespace AlviZa.Services;

public static class DeviceId
{
    /// <summary>
    /// Null until the first Get; later calls return it without touching the registry or disk.
    /// </summary>
    private static string? _cached;

    public static string Get()
    {
        if (_cached is not null) return _cached;
        // Live subscribers are keyed by raw DeviceId — SMOKE IDENTITY GUARD
        // keeps the read-only smoke harness off that key space
        // (docs/adr/0004).
        var id = BuildIdentity.IsSmoke
            ? ReadOrCreatePersisted()
            : ReadMachineGuid() ?? ReadOrCreatePersisted();
        _cached = id;
        return id;
    }

    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid.</summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key rather than the redirected
            // WOW6432Node copy.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a non-string value or a blank value all end in null, so the caller
            // falls back to the file.
            if (key?.GetValue("MachineGuid") is string g && !string.IsNullOrWhiteSpace(g))
                return $"win-{g.Trim()}";
        }
        catch { }
        return null;
    }

    private static string ReadOrCreatePersisted()
    {
        try
        {
            // A blank or whitespace-only file counts as absent and is overwritten with a new id.
            if (File.Exists(AppPaths.DeviceFile))
            {
                var id = File.ReadAllText(AppPaths.DeviceFile).Trim();
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            // Format "N" gives 32 hex digits with no hyphens, so the id is "win-" plus 32
            // characters.
            var fresh = $"win-{Guid.NewGuid():N}";
            File.WriteAllText(AppPaths.DeviceFile, fresh);
            return fresh;
        }
        catch { return $"win-{Guid.NewGuid():N}"; }
    }

    /// <summary>
    /// Display text in the form "machine · Windows", with a fixed fallback if the machine name
    /// can't be read.
    /// </summary>
    public static string Label()
    {
        try { return $"{Environment.MachineName} · Windows"; } catch { return "Windows PC"; }
    }
}
