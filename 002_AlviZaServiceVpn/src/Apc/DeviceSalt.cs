using System.Security.Cryptography;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// The device-local salt that keys network fingerprints: 32 random bytes kept in
/// <c>apc-salt.dat</c> under <see cref="SecureConf.Dir"/>, DPAPI (LocalMachine) sealed and
/// SYSTEM/Administrators-only, as <see cref="ApcKnowledgeStore"/> keeps the knowledge base.
/// An unreadable file is replaced by a fresh salt.
/// </summary>
internal static class DeviceSalt
{
    private const int Length = 32;
    private static readonly object Gate = new();
    private static byte[]? _salt;

    private static string FilePath => Path.Combine(SecureConf.Dir, "apc-salt.dat");

    public static byte[] Get()
    {
        lock (Gate)
        {
            return _salt ??= Read() ?? Create();
        }
    }

    private static byte[]? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.LocalMachine);
            return plain.Length == Length ? plain : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Create()
    {
        var salt = RandomNumberGenerator.GetBytes(Length);
        try
        {
            var sealedBytes = ProtectedData.Protect(salt, null, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(SecureConf.Dir);
            var final = FilePath;
            var tmp = final + ".tmp";
            ApcKnowledgeStore.WriteProtectedBytes(tmp, sealedBytes);
            File.Move(tmp, final, overwrite: true);
        }
        catch
        {
            // best-effort: an unsaved salt still keys this process's fingerprints.
        }
        return salt;
    }
}
