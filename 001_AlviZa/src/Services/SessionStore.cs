using System.IO;
using System.Text.Json;

namespace AlviZa.Services;

/// <summary>The activated key's session: bearer token, plan, expiry (Unix seconds) and catalog.</summary>
public sealed class StoredSession
{
    public string Token { get; set; } = "";
    public string? Plan { get; set; }
    public long ExpiresAt { get; set; }
    public List<StoredServer> Servers { get; set; } = new();
}

/// <summary>session.json in <see cref="AppPaths.DataDir"/>, kept across restarts.</summary>
public static class SessionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(AppPaths.DataDir, "session.json");

    public static StoredSession? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var s = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(FilePath));
            return string.IsNullOrEmpty(s?.Token) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(StoredSession session)
    {
        try
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(session, Json));
            File.Move(tmp, FilePath, true);
        }
        catch
        {
            // A failed write keeps the session for this run only.
        }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
