using System.Linq;

namespace AlviZa.Service.Vpn.Apc;

internal static class EvidenceLog
{
    /// <summary>
    /// One machine-greppable EVIDENCE line per TUN-create episode. Fields:
    ///   remove_ms — time spent removing stale same-name adapter
    ///   create_ms — adapter create duration
    ///   create_attempts — count of create retries before success (0 on the healthy path)
    ///   sid_start_ms — start duration
    ///   scm_total_ms — wall time from start to published state
    /// Writes through SvcLog.
    /// Best-effort only; never alters tunnel behavior.
    /// </summary>
    public static void Install(string tunnel, long removeMs, long createMs, int createAttempts, long startMs, long totalMs)
    {
        // A failed log write is swallowed so the install episode never fails because of its
        // evidence line.
        try
        {
            // One line with space-separated key=value fields. Renaming a key changes what greps of
            // the log match.
            SvcLog.Write(
                $"EVIDENCE install tunnel={tunnel} remove_ms={removeMs} create_ms={createMs} " +
                $"create_attempts={createAttempts} sid_start_ms={startMs} scm_total_ms={totalMs}");
        }
        catch { }
    }
}
