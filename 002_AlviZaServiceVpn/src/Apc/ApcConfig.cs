namespace AlviZa.Service.Vpn.Apc;

internal static class ApcConfig
{
    /// <summary>RESERVED, INERT: observation-only mode is hardcoded in the coordinator tick (never enters a bypass state). </summary>
    public const bool Observe = true;
    public const bool SenseFingerprint = true;
    public const bool SenseEndpoint = true;
    public const bool SenseClean = true;
    public const bool SenseDns = true;
    public const bool Governor = true;
    /// <summary>Upper-gear ascent arm.</summary>
    public const bool EnableAscendCloak = true;
    /// <summary>
    /// Only the ascent arm is switched on; the descend and WireGuard-fallback arms stay off.
    /// </summary>
    public const bool EnableDescendToFloor = false;
    public const bool EnableFallbackToWg = false;
    public const double MinAdaptationActConfidence = 0.7;
    /// <summary>RESERVED, INERT. The APC data-canary is retired; the commit signal is sustained tunnel data.</summary>
    public const bool DataCanary = false;
}
