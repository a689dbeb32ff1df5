/*
 * Persists one selected-server key as trimmed text in the data directory. Load returns null when
 * the file is missing, blank or unreadable. Save ignores blank keys and writes to a temporary file
 * that is then renamed over the real one, so a partial write does not replace the stored choice.
 */
using System;
using System.IO;

namespace AlviZa.Services;

public static class ServerSelectionStore
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "selected_server.txt");

    public static string? Load()
    {
        try
        {
            var value = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
            return value.Length == 0 ? null : value;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        try
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, key.Trim());
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            // A failed preference write must not interrupt VPN control.
        }
    }
}
