/*
 * Appends timestamped, level-tagged lines to one client log file, serialised through a single lock
 * so concurrent callers do not interleave writes. Info and Warn both funnel into Write. Write
 * rolls the file over to a .1 backup once it passes the size cap, then cleans the marker with
 * SafeMarker and masks secrets in the message with Redact before appending. Any I/O failure is
 * swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace AlviZa.Services;

public static class ClientEventLog
{
    /// <summary>
    /// A 2 MiB cap (2,097,152 bytes) is checked before each append, so the file can pass it by up
    /// to one line.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();

    public static void Info(string marker, string message)
    {
        Write("INFO", marker, message);
    }

    public static void Warn(string marker, string message)
    {
        Write("WARN", marker, message);
    }

    public static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        // Masks the value of quoted fields such as "api_key": "abc" and keeps both quotes, so
        // JSON-like text stays well-formed.
        var s = Regex.Replace(value, @"(?i)(""(?:private[_-]?key|preshared[_-]?key|bearer[_-]?token|access[_-]?token|api[_-]?key|authorization|key)""\s*:\s*"")[^""]*("")", "$1[REDACTED]$2");
        // In multiline mode a whole line such as Api-Key: abc becomes Api-Key = [REDACTED].
        s = Regex.Replace(s, @"(?im)^\s*(Private[_-]?Key|Preshared[_-]?Key|Bearer[_-]?Token|Access[_-]?Token|Api[_-]?Key|Authorization|key)\s*[:=]\s*.+$", "$1 = [REDACTED]");
        s = Regex.Replace(s, @"(?i)Bearer\s+[A-Za-z0-9._~+/=-]+", "Bearer [REDACTED]");
        // Prefixed identifiers are masked only when at least eight characters follow the prefix.
        return Regex.Replace(s, @"ZENLETEC-[A-Za-z0-9-]{8,}", "ZENLETEC-[REDACTED]");
    }

    private static void Write(string level, string marker, string message)
    {
        try
        {
            lock (Gate)
            {
                var path = AppPaths.ClientLogFile;
                // The move overwrites any earlier .1 file, so only one backup is kept.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, path + ".1", true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{level}] [{SafeMarker(marker)}] {Redact(message)}{Environment.NewLine}");
            }
        }
        catch
        {
            // Log file locks must never interrupt VPN control.
        }
    }

    /// <summary>
    /// Upper-cases the marker and turns any character outside A-Z, 0-9 and underscore into an
    /// underscore, so vpn-up becomes VPN_UP; a null marker becomes UNKNOWN.
    /// </summary>
    private static string SafeMarker(string marker)
        => Regex.Replace((marker ?? "UNKNOWN").ToUpperInvariant(), @"[^A-Z0-9_]", "_");
}
