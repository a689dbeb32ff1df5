/*
 * Builds per-user file paths under the local application data folder in a subfolder from
 * BuildIdentity; every read of DataDir creates that folder when missing, so callers can write
 * straight away.
 */
using System.IO;
using AlviZa.Build;

namespace AlviZa.Services;

/// <summary>
/// Per-user data files under %LocalAppData%\AlviZa; the folder is created on first use.
/// </summary>
public static class AppPaths
{
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                BuildIdentity.DirectoryName);
            // CreateDirectory does nothing when the folder already exists, so running it on every
            // access is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ClientLogFile => Path.Combine(DataDir, "client.log");

    public static string DeviceFile => Path.Combine(DataDir, "device_id.txt");

    public static string TrialFile => Path.Combine(DataDir, "trial.dat");
}
