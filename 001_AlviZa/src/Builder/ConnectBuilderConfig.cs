namespace AlviZa.Builder;

/// <summary>Feature switches for the connection builder.</summary>
public static class ConnectBuilderConfig
{
    public const bool BUILDER_ENABLED = true;
    public const bool SHADOWSOCKS_USER_SELECTABLE = false;
    public const bool REALITY_USER_SELECTABLE = false;
    public const bool LINK_USER_SELECTABLE = true;
    public const bool LINK_AUTO_RECOMMENDED = true;
    public const bool IPV6_ALLOW_SELECTABLE = false;
    public const bool AWG_WG_FALLBACK_ENABLED = true;
    public const bool CLOAK_ASCENT_ENABLED = true;
    public const bool MASK_HEAVY_SELECTABLE = false;
    public const bool LADDER_SS_IN_SLOTS = false;
    public const bool LADDER_SS_BOOST = false;
}

/// <summary>DNS resolver choice.</summary>
public enum DnsChoice
{
    AUTO,
    CLOUDFLARE,
    GOOGLE,
    QUAD9,
    ADGUARD,
    CUSTOM,
}

/// <summary>IPv6 handling.</summary>
public enum Ipv6Mode
{
    AUTO,
    BLOCK,
    ALLOW,
}

/// <summary>Traffic masking strength.</summary>
public enum MaskLevel
{
    AUTO,
    LIGHT,
    HEAVY,
}

/// <summary>Tunnel protocol.</summary>
public enum Protocol
{
    AWG,
    WG,
    AWG2,
    SS,
    REALITY,
    LINK,
}

/// <summary>Position of a protocol in the builder.</summary>
public enum Slot
{
    Primary,
    Fallback,
    Boost,
}
