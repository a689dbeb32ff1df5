using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace AlviZa.Service.Vpn;

/// <summary>
/// The tunnel config on disk: <c>%ProgramData%\AlviZa\AlviZa.conf</c>, readable and writable by
/// SYSTEM and Administrators only, plus the staged candidate of a profile swap.
/// </summary>
internal static class SecureConf
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlviZa");

    /// <summary>The tunnel takes its name from the file name: <see cref="Ipc.TunnelName"/>.</summary>
    public static string ConfPath => Path.Combine(Dir, Ipc.TunnelName + ".conf");

    private static string StagedPath => ConfPath + ".staged.conf";

    public static void WriteProtected(string config) => WriteProtectedFile(ConfPath, config);

    public static void Delete()
    {
        if (File.Exists(ConfPath)) File.Delete(ConfPath);
    }

    /// <summary>Writes the validated swap candidate beside the live config.</summary>
    public static void WriteStaged(string config) => WriteProtectedFile(StagedPath, config);

    /// <summary>Moves the staged candidate over the live config. False when the move fails.</summary>
    public static bool PromoteStaged()
    {
        try
        {
            File.Move(StagedPath, ConfPath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void DeleteStaged()
    {
        if (File.Exists(StagedPath)) File.Delete(StagedPath);
    }

    private static void WriteProtectedFile(string path, string config)
    {
        Directory.CreateDirectory(Dir);
        var bytes = Encoding.UTF8.GetBytes(config);
        if (!OperatingSystem.IsWindows())
        {
            // The ACL types throw off Windows.
            File.WriteAllBytes(path, bytes);
            return;
        }

        if (File.Exists(path))
            File.Delete(path);

        var info = new FileInfo(path);
        using var stream = info.Create(
            FileMode.CreateNew,
            FileSystemRights.CreateFiles | FileSystemRights.ListDirectory,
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
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(system);
        security.AddAccessRule(new FileSystemAccessRule(
            system, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }
}
