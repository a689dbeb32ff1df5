namespace AlviZa.Service.Vpn;

/// <summary>
/// The service log, <c>%ProgramData%\AlviZa\service.log</c> (the app's SupportDiagnostics.ServiceLogPath).
/// Thread-safe, best-effort: a failure to write never throws.
/// </summary>
internal static class SvcLog
{
    private static readonly object Gate = new();

    private static string LogPath => Path.Combine(SecureConf.Dir, "service.log");

    public static void Write(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(SecureConf.Dir);
                using var stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            // best-effort: logging never takes the service down.
        }
    }
}
