using System.Diagnostics;
using System.IO;

namespace AlviZa.Services;

/// <summary>
/// Открытие локальных логов для поддержки: service.log или каталог данных.
/// </summary>
public static class SupportDiagnostics
{
    /// <summary>Путь к локальному логу службы.</summary>
    public static string ServiceLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AlviZa", "service.log");

    /// <summary>Открыть проводник с service.log (или каталогом логов).</summary>
    public static void RevealLogs()
    {
        // Any failure here, including Explorer failing to start, is swallowed, so this method
        // never throws.
        try
        {
            var p = ServiceLogPath;
            if (File.Exists(p))
            {
                // /select opens the folder with service.log highlighted; the quotes keep a path
                // with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{p}\"")
                {
                    UseShellExecute = true,
                });
                return;
            }
            // When the log's folder does not exist either, Explorer opens AppPaths.DataDir
            // instead.
            var dir = Directory.Exists(Path.GetDirectoryName(p) ?? string.Empty)
                ? Path.GetDirectoryName(p)!
                : AppPaths.DataDir;
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"")
            {
                UseShellExecute = true,
            });
        }
        catch { /* отсутствующий лог — не ошибка */ }
    }
}
