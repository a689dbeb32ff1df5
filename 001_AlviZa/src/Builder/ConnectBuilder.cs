/*
 * Holds the connection builder's settings (an auto toggle, primary, fallback and boost protocol
 * slots, and optional advanced parameters), persists them and turns them into the protocols
 * actually used. ConnectBuilderStore keeps the settings as indented JSON in the data directory,
 * with enums as string ids and -1 for unset numbers. SetAuto, SetSlot, SetAdvanced and
 * ResetAdvanced each load the stored build, change one part and save it back, so the other parts
 * are kept. LadderPlan.Resolve takes a build plus flags for what is available and picks the
 * fallback and boost protocols, using AUTO when the builder is off or in auto mode.
 */
using System;
using System.Linq;
using AlviZa.Builder;
using AlviZa.Services;

namespace AlviZa.Builder;

public sealed record ConnectBuild(
    bool Auto,
    Protocol Primary,
    Protocol Fallback,
    Protocol Boost,
    AdvancedParams? Advanced = null)
{
    public static readonly ConnectBuild DEFAULT =
        new(Auto: true, Primary: Protocol.AWG, Fallback: Protocol.WG, Boost: Protocol.AWG2,
            Advanced: AdvancedParams.AUTO);

    public AdvancedParams AdvancedOrAuto => Advanced ?? AdvancedParams.AUTO;

    public ConnectBuild WithAdvanced(AdvancedParams p) =>
        this with { Advanced = AdvancedParams.Sanitize(p) };

    /// <summary>
    /// Any slot value outside the three cases falls back to Primary rather than throwing.
    /// </summary>
    public Protocol ProtocolFor(Slot slot) => slot switch
    {
        Slot.Primary => Primary,
        Slot.Fallback => Fallback,
        Slot.Boost => Boost,
        _ => Primary
    };

    /// <summary>
    /// A slot value outside the three cases returns the build unchanged.
    /// </summary>
    public ConnectBuild WithSlot(Slot slot, Protocol protocol) => slot switch
    {
        Slot.Primary => this with { Primary = protocol },
        Slot.Fallback => this with { Fallback = protocol },
        Slot.Boost => this with { Boost = protocol },
        _ => this
    };

    /// <summary>
    /// This and the next two checks are false whenever Auto is set, whatever Primary holds.
    /// </summary>
    public bool PrefersAlternateStart() => !Auto && Primary == Protocol.WG;

    /// <summary>True when the user starts the timeline on Shadowsocks.</summary>
    public bool PrefersShadowsocksStart() => !Auto && Primary == Protocol.SS;

    public bool PrefersLinkStart() => !Auto && Primary == Protocol.LINK;
}

public static class ConnectBuilderStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The defaults are used for any property missing from the file. A value of -1 marks an MTU or
    /// keepalive as unset.
    /// </summary>
    private sealed class Dto
    {
        public bool Auto { get; set; } = true;
        public string Primary { get; set; } = "awg";
        public string Fallback { get; set; } = "wg";
        public string Boost { get; set; } = "awg2";
        public int Mtu { get; set; } = -1;
        public int Keepalive { get; set; } = -1;
        public string Dns { get; set; } = "auto";
        public string CustomDns { get; set; } = "";
        public string Ipv6 { get; set; } = "auto";
        public string Obfuscation { get; set; } = "auto";
    }

    private static string File =>
        System.IO.Path.Combine(AppPaths.DataDir, "connect_builder.json");

    public static ConnectBuild Load()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return ConnectBuild.DEFAULT;
            var dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(
                System.IO.File.ReadAllText(File));
            if (dto is null) return ConnectBuild.DEFAULT;
            var d = ConnectBuild.DEFAULT;
            // Non-positive numbers become null, so a stored -1 reads back as unset. Custom DNS is
            // split on commas with blanks trimmed and dropped, e.g. "a, ,b" gives ["a","b"]. The
            // result is then sanitized.
            var adv = AdvancedParams.Sanitize(new AdvancedParams(
                Mtu: dto.Mtu > 0 ? dto.Mtu : null,
                KeepaliveSeconds: dto.Keepalive > 0 ? dto.Keepalive : null,
                Dns: BuilderEnumX.DnsFromId(dto.Dns),
                CustomDns: (dto.CustomDns ?? "").Split(',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                Ipv6: BuilderEnumX.Ipv6FromId(dto.Ipv6),
                Obfuscation: BuilderEnumX.MaskFromId(dto.Obfuscation)));
            // A protocol id that ProtocolFromId does not recognise (null) falls back to that
            // slot's DEFAULT protocol. Auto is taken exactly as stored.
            return new ConnectBuild(
                Auto: dto.Auto,
                Primary: BuilderEnumX.ProtocolFromId(dto.Primary) ?? d.Primary,
                Fallback: BuilderEnumX.ProtocolFromId(dto.Fallback) ?? d.Fallback,
                Boost: BuilderEnumX.ProtocolFromId(dto.Boost) ?? d.Boost,
                Advanced: adv);
        }
        catch
        {
            // Any read or parse error yields DEFAULT, so Load never throws.
            return ConnectBuild.DEFAULT;
        }
    }

    public static void Save(ConnectBuild b)
    {
        try
        {
            // A null Advanced is saved as the AUTO values. Null numbers are written as -1, which
            // Load maps back to null.
            var a = b.AdvancedOrAuto;
            var dto = new Dto
            {
                Auto = b.Auto,
                Primary = BuilderEnumX.Id(b.Primary),
                Fallback = BuilderEnumX.Id(b.Fallback),
                Boost = BuilderEnumX.Id(b.Boost),
                Mtu = a.Mtu ?? -1,
                Keepalive = a.KeepaliveSeconds ?? -1,
                Dns = BuilderEnumX.Id(a.Dns),
                CustomDns = string.Join(",", a.CustomDnsList),
                Ipv6 = BuilderEnumX.Id(a.Ipv6),
                Obfuscation = BuilderEnumX.Id(a.Obfuscation)
            };
            // Write errors are swallowed, so callers get no signal that a save failed.
            System.IO.File.WriteAllText(File,
                System.Text.Json.JsonSerializer.Serialize(dto, Json));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Conservative: flip the toggle, keep slots and parameters.</summary>
    public static void SetAuto(bool value) =>
        Save(Load() with { Auto = value });

    /// <summary>Conservative: one slot; keep the rest and the parameters.</summary>
    public static void SetSlot(Slot slot, Protocol protocol) =>
        Save(Load().WithSlot(slot, protocol));

    /// <summary>
    /// WithAdvanced sanitizes the parameters before they are stored.
    /// </summary>
    public static void SetAdvanced(AdvancedParams p) => Save(Load().WithAdvanced(p));

    public static void ResetAdvanced() =>
        Save(Load() with { Advanced = AdvancedParams.AUTO });

    /// <summary>
    /// Overwrites the slots, the toggle and the advanced parameters with DEFAULT.
    /// </summary>
    public static void Reset() => Save(ConnectBuild.DEFAULT);
}

/// <summary>
/// Auto plan below the builder: fallback slot (second step) and boost slot
/// (deep attempt). If the builder sits on the default ladder the result equals
/// the historical fixed plan.
/// </summary>
public sealed record LadderPlan(Protocol? Fallback, Protocol Boost)
{
    /// <summary>
    /// A null fallback means no fallback slot is chosen. The boost is AWG2.
    /// </summary>
    public static readonly LadderPlan AUTO = new(null, Protocol.AWG2);

    public static LadderPlan Resolve(
        ConnectBuild build,
        bool hasAlternate,
        bool builderEnabled,
        bool hasShadowsocks = false,
        bool ssInSlots = false,
        bool ssBoost = false)
    {
        // When the builder is disabled or on auto, the slots are ignored entirely.
        if (!builderEnabled || build.Auto) return AUTO;
        // AWG is always kept. WG needs hasAlternate, and SS needs both ssInSlots and
        // hasShadowsocks. Everything else gives null, e.g. WG with hasAlternate false gives null.
        var fb = build.Fallback switch
        {
            Protocol.AWG => (Protocol?)Protocol.AWG,
            Protocol.WG => hasAlternate ? Protocol.WG : null,
            Protocol.SS => (ssInSlots && hasShadowsocks) ? Protocol.SS : null,
            Protocol.REALITY => null,
            Protocol.LINK => null,
            _ => null
        };
        // SS stays only if ssBoost and hasShadowsocks, otherwise it becomes AWG. REALITY and LINK
        // also become AWG, and other protocols pass through unchanged, e.g. WG stays WG.
        var boost = build.Boost switch
        {
            Protocol.SS => ssBoost && hasShadowsocks ? Protocol.SS : Protocol.AWG,
            Protocol.REALITY => Protocol.AWG,
            Protocol.LINK => Protocol.AWG,
            _ => build.Boost
        };
        return new LadderPlan(fb, boost);
    }
}
