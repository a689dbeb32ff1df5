namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Diagnostic gating for the APC layer. Two separate test sentinel files: one forces
/// the throttle path, the other makes the ascend probe report failure. No sentinel
/// file exists in production, so both checks are a single false-returning File.Exists.
/// </summary>
internal static class ApcDebug
{
    /// <summary>
    /// Const false; the sentinel checks below do not read it.
    /// </summary>
    public const bool Enabled = false;

    public static readonly string ForceThrottleSentinel = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlviZa", "apc-test-throttle");

    public static readonly string ForceAscendFailSentinel = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlviZa", "apc-test-ascend-fail");

    public static bool ForceThrottle()
    {
        // An exception here reads as false, so the test path is off unless the file is visibly
        // present.
        try { return System.IO.File.Exists(ForceThrottleSentinel); }
        catch { return false; }
    }

    public static bool ForceAscendFail()
    {
        try { return System.IO.File.Exists(ForceAscendFailSentinel); }
        catch { return false; }
    }
}
