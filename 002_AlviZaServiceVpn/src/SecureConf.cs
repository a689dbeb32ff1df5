using System.Text;
using AlviZa.Service.Vpn.Apc;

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
        if (OperatingSystem.IsWindows())
            ApcKnowledgeStore.WriteProtectedBytes(path, bytes);
        else
            File.WriteAllBytes(path, bytes); // the ACL types throw off Windows
    }
}
