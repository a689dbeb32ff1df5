/*
 * Persists the APC knowledge base as a JSON list of MoveRecord in apc-kb.dat under SecureConf.Dir,
 * sealed with machine-scope DPAPI. Load reads the file, unprotects it and deserializes it into an
 * ApcKnowledge. Save snapshots the knowledge, serializes and seals it, writes a temporary file
 * with a SYSTEM/Administrators-only ACL, then moves that file over the real one. Both methods
 * swallow every exception, so a missing, unreadable or foreign file leaves the knowledge as it
 * was.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlviZa.Service.Vpn.Apc;

internal static class ApcKnowledgeStore
{
    private static string FilePath =>
        Path.Combine(SecureConf.Dir, "apc-kb.dat");
    /// <summary>
    /// Enums are written as their member names rather than numbers, so renaming an enum member
    /// makes files that are already saved fail to deserialize, which Load then swallows.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    internal static byte[] SerializeRecords(IReadOnlyList<MoveRecord> records) =>
        JsonSerializer.SerializeToUtf8Bytes(records, JsonOpts);

    internal static IReadOnlyList<MoveRecord> DeserializeRecords(byte[]? json)
    {
        // Missing input and a JSON literal null both give an empty list, never null.
        if (json == null || json.Length == 0)
            return new List<MoveRecord>();

        return JsonSerializer.Deserialize<List<MoveRecord>>(json, JsonOpts) ?? new List<MoveRecord>();
    }

    public static void Load(ApcKnowledge kb)
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
                return;

            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0)
                return;

            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            var recs = DeserializeRecords(plain);
            // An empty list skips kb.Load, leaving whatever the knowledge already holds.
            if (recs.Count > 0)
                kb.Load(recs);
        }
        catch
        {
            // best-effort: a corrupt or tampered file leaves the knowledge base empty.
        }
    }

    public static void Save(ApcKnowledge kb)
    {
        try
        {
            var records = kb.Snapshot();
            var plain = SerializeRecords(records);
            var sealedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(SecureConf.Dir);
            var final = FilePath;
            // Writing to a side file and then moving it over the target means a failure partway
            // through the write leaves the previous file intact.
            var tmp = final + ".tmp";
            WriteProtectedBytes(tmp, sealedBytes);
            File.Move(tmp, final, overwrite: true);
        }
        catch
        {
            // best-effort posture: APC persistence failure must never take the tunnel down.
        }
    }

    internal static void WriteProtectedBytes(string path, byte[] bytes)
    {
        // CreateNew fails if the file exists, so a temp file left over from a failed save is
        // removed first.
        if (File.Exists(path))
            File.Delete(path);

        var info = new FileInfo(path);
        using var stream = info.Create(
            FileMode.CreateNew,
            FileSystemRights.WriteData | FileSystemRights.ReadData,
            FileShare.None,
            bufferSize: 4096,
            FileOptions.WriteThrough,
            BuildSecurity());
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
    }

    private static FileSecurity BuildSecurity()
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var security = new FileSecurity();
        // Inheritance from the folder is cut off, so only the two rules added below apply to the
        // file.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(system);
        security.AddAccessRule(new FileSystemAccessRule(
            system, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
