using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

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
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var stream = new FileInfo(tmp).Create(
                FileMode.CreateNew,
                FileSystemRights.CreateFiles | FileSystemRights.ListDirectory,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough,
                BuildSecurity()))
            {
                stream.Write(sealedBytes, 0, sealedBytes.Length);
                stream.Flush(flushToDisk: true);
            }
            File.Move(tmp, final, overwrite: true);
        }
        catch
        {
            // best-effort: an unsaved salt still keys this process's fingerprints.
        }
        return salt;
    }

    private static FileSecurity BuildSecurity()
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(system);
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
