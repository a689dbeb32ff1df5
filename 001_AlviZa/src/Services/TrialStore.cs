/*
 * Keeps trial state in one file encrypted with DPAPI for the current user, holding either a
 * pending key or a terminal flag. Load decrypts and deserialises the file, and returns (null,
 * false) when it is missing, cannot be decrypted or fails to parse. SavePending and MarkTerminal
 * each replace the whole state, so marking terminal drops any stored key. Writes go to a temporary
 * file, are flushed to disk and are then renamed over the real file; failures are silently
 * ignored.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlviZa.Services;

public static class TrialStore
{
    private sealed class TrialState
    {
        public string? Key { get; set; }
        public bool Terminal { get; set; }
    }

    public static (string? Key, bool Terminal) Load()
    {
        try
        {
            if (!File.Exists(AppPaths.TrialFile))
                return (null, false);
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.TrialFile), null, DataProtectionScope.CurrentUser);
            var state = JsonSerializer.Deserialize<TrialState>(Encoding.UTF8.GetString(raw));
            // A null state or a missing Terminal field yields false.
            return (state?.Key, state?.Terminal == true);
        }
        catch
        {
            return (null, false);
        }
    }

    public static void SavePending(string key)
    {
        // Terminal stays false here, so saving a pending key clears any earlier terminal mark.
        Save(new TrialState { Key = key });
    }

    public static void MarkTerminal()
    {
        Save(new TrialState { Terminal = true });
    }

    private static void Save(TrialState state)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state));
            var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            var tmp = AppPaths.TrialFile + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(protectedBytes);
                // Flush(true) forces the bytes to disk before the rename, so the rename does not
                // publish data still held in OS buffers.
                fs.Flush(true);
            }
            File.Move(tmp, AppPaths.TrialFile, true);
        }
        catch
        {
            // Store locking must not interrupt connection setup.
        }
    }
}
