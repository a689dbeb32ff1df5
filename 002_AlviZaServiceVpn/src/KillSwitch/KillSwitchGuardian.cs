/*
 * Installs Windows Filtering Platform filters that block outbound connection authorization on IPv4
 * and IPv6 except for a set of weighted permits: loopback, one UDP endpoint, DHCP, IPv6 link-local
 * and multicast, optional LAN ranges, and the tunnel interface. Open creates a dynamic engine
 * session held in _engine, which every public method opens lazily. Arm ensures the provider and
 * sublayer and then adds all permits plus two catch-all blocks in one transaction. ApplyTunnelLuid
 * later replaces the interface permits, and Remove deletes everything by key. Each filter is built
 * from an Arena whose unmanaged buffers live only until FwpmFilterAdd0 returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AlviZa.Build;

namespace AlviZa.Service.Vpn.KillSwitch;

/// <summary>
/// Dynamic WFP kill-switch **prototype** (SYSTEM, in-process). Filters are scoped to this session
/// and removed on Remove()/process exit.
/// Block-all (lowest weight) &lt; LAN permits &lt; DHCP/link-local &lt; tunnel-LUID permits
/// &lt; endpoint permit &lt; loopback (highest weight).
/// </summary>
internal sealed class KillSwitchGuardian : IDisposable
{
    /// <summary>
    /// Fixed keys passed through BuildIdentity.ScopeGuid; the sublayer and every filter reference
    /// them, which is how Remove and EnumerateOurFilters find this code's objects among all others
    /// in the engine.
    /// </summary>
    public static readonly Guid ProviderKey = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-0001-4b21-9f01-5544ee00c001"));
    public static readonly Guid SublayerKey = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-0002-4b21-9f01-5544ee00c001"));

    // Stable filter keys (unique per build scope).
    private static readonly Guid KeyLoopbackV4 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-1004-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLoopbackV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-1006-4b21-9f01-5544ee00c001"));
    /// <summary>
    /// SelfCheckEndpoint reads the filter back by this key.
    /// </summary>
    private static readonly Guid KeyEndpointV4 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-3004-4b21-9f01-5544ee00c001"));
    /// <summary>
    /// ApplyTunnelLuid deletes and re-adds these two keys, so a repeated call replaces the previous
    /// LUID rather than adding a second permit.
    /// </summary>
    private static readonly Guid KeyTunnelV4 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-2004-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyTunnelV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-2006-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyDhcpV4 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-4004-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyDhcpV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-4006-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLinkLocalV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-5006-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyMcastV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-5106-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyDhcpV6Srv = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-5206-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLanV4A = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-7004-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLanV4B = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-7014-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLanV4C = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-7024-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLanV4Link = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-7034-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyLanV6Ula = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-7006-4b21-9f01-5544ee00c001"));
    /// <summary>
    /// IsArmed treats the presence of KeyBlockV4 as the sign that Arm committed.
    /// </summary>
    private static readonly Guid KeyBlockV4 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-9004-4b21-9f01-5544ee00c001"));
    private static readonly Guid KeyBlockV6 = BuildIdentity.ScopeGuid(new Guid("7b6d9c10-9006-4b21-9f01-5544ee00c001"));

    // UINT64 weights within our sublayer (higher wins). Block-all sits lowest so every permit overrides it.
    private const ulong W_LOOPBACK = 0xF000ul;
    private const ulong W_ENDPOINT = 0xE000ul;
    private const ulong W_TUNNEL = 0xD000ul;
    private const ulong W_DHCP = 0xC000ul;
    /// <summary>
    /// Equal to W_DHCP; both are permits, so the tie does not change the outcome for traffic that
    /// matches both.
    /// </summary>
    private const ulong W_LINK = 0xC000ul;
    private const ulong W_PMTU = 0xB000ul;
    private const ulong W_LAN = 0xA000ul;
    private const ulong W_BLOCK = 0x1000ul;

    /// <summary>
    /// Orders this sublayer against other sublayers at the same layers; it does not affect the
    /// ordering of filters inside it, which uses the W_ constants.
    /// </summary>
    private const ushort SublayerWeight = 0x0100;

    /// <summary>
    /// Makes Dispose idempotent; Open does not consult it.
    /// </summary>
    private bool _disposed;

    public bool IsOpen => _engine != IntPtr.Zero;

    public void Open()
    {
        // A second call reuses the existing handle, so every public method can call Open first
        // without opening extra sessions.
        if (_engine != IntPtr.Zero) return;
        // With the dynamic session flag, WFP deletes every object added through the session when
        // the session closes, which is how Dispose or process exit takes the filters away.
        var s = new WfpNative.FWPM_SESSION0
        {
            displayData = new WfpNative.FWPM_DISPLAY_DATA0
            {
                name = "AlviZa KillSwitch (proto)",
                description = "Dynamic WFP kill-switch prototype session",
            },
            flags = WfpNative.FWPM_SESSION_FLAG_DYNAMIC,
        };
        // A null server name targets the local engine; Check throws on any nonzero return, leaving
        // _engine unset.
        Check(WfpNative.FwpmEngineOpen0(null, WfpNative.RPC_C_AUTHN_WINNT, IntPtr.Zero, ref s, out _engine), "FwpmEngineOpen0");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_engine != IntPtr.Zero)
        {
            // Closing the handle ends the dynamic session, so the filters, sublayer and provider
            // added through it are dropped without calling Remove.
            WfpNative.FwpmEngineClose0(_engine);
            _engine = IntPtr.Zero;
        }
    }

    // ---------------------------------------------------------------- setup

    private void EnsureProviderAndSublayer()
    {
        // Added first because the sublayer and every filter refer to this provider key.
        var provider = new WfpNative.FWPM_PROVIDER0
        {
            providerKey = ProviderKey,
            displayData = new WfpNative.FWPM_DISPLAY_DATA0 { name = "ZENLETEC_KS_PROVIDER", description = "AlviZa kill switch (proto)" },
            flags = 0,
        };
        var rc = WfpNative.FwpmProviderAdd0(_engine, ref provider, IntPtr.Zero);
        // FWP_E_ALREADY_EXISTS is tolerated so Arm and ApplyTunnelLuid can each call this on every
        // run.
        if (rc != 0 && rc != WfpNative.FWP_E_ALREADY_EXISTS) Check(rc, "FwpmProviderAdd0");

        // FWPM_SUBLAYER0 holds the provider key by pointer, so the GUID is copied into unmanaged
        // memory; it is freed in the finally once the add call has returned.
        var keyPtr = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        try
        {
            Marshal.StructureToPtr(ProviderKey, keyPtr, false);
            var sublayer = new WfpNative.FWPM_SUBLAYER0
            {
                subLayerKey = SublayerKey,
                displayData = new WfpNative.FWPM_DISPLAY_DATA0 { name = "ZENLETEC_KS_SUBLAYER", description = "AlviZa kill switch (proto)" },
                flags = 0,
                providerKey = keyPtr,
                weight = SublayerWeight,
            };
            rc = WfpNative.FwpmSubLayerAdd0(_engine, ref sublayer, IntPtr.Zero);
            if (rc != 0 && rc != WfpNative.FWP_E_ALREADY_EXISTS) Check(rc, "FwpmSubLayerAdd0");
        }
        finally
        {
            Marshal.FreeHGlobal(keyPtr);
        }
    }

    /// <summary>Phase P1/P3/P4/P5/P7 plus catch-all blocks. One transaction; deterministic and idempotent.</summary>
    public void Arm(IPAddress endpointV4, ushort port, bool allowLan)
    {
        // Only IPv4 is accepted because the endpoint permit sits at the V4 connect layer with a V4
        // address mask condition.
        if (endpointV4.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("endpoint must be an IPv4 literal", nameof(endpointV4));
        Open();
        EnsureProviderAndSublayer();

        // All filters go in one transaction: if any add fails, TryAbort rolls back, so the engine
        // never keeps a block without its permits or the reverse.
        Check(WfpNative.FwpmTransactionBegin0(_engine, 0), "FwpmTransactionBegin0(arm)");
        try
        {
            // P1 — global loopback permits (V4 and V6).
            AddFlagPermit(KeyLoopbackV4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, W_LOOPBACK, "P1 loopback v4",
                WfpNative.FWPM_CONDITION_FLAGS, WfpNative.FWP_CONDITION_FLAG_IS_LOOPBACK);
            // FLAGS_ANY_SET matches any connection whose flags include the loopback bit, whatever
            // its address.
            AddFlagPermit(KeyLoopbackV6, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6, W_LOOPBACK, "P1 loopback v6",
                WfpNative.FWPM_CONDITION_FLAGS, WfpNative.FWP_CONDITION_FLAG_IS_LOOPBACK);

            // P3 — connectivity to the endpoint literal+port over UDP.
            AddEndpointPermit(endpointV4, port);

            // P4 -- ancillary families where remote port is not the concept: DHCPv4 68->67, DHCPv6 546->547.
            AddLocalUdpPortPermit(KeyDhcpV4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, W_DHCP, "P4 DHCPv4 (local 68)", 68);
            // These permits match UDP plus the local client port, so they hold for any remote
            // address at that port.
            AddLocalUdpPortPermit(KeyDhcpV6, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6, W_DHCP, "P4 DHCPv6 (local 546)", 546);

            // P5 — IPv6 local-link families: link-local, link-local multicast, and the DHCPv6 server multicast rule.
            AddV6RemotePermit(KeyLinkLocalV6, W_LINK, "P5 fe80::/10", IPAddress.Parse("fe80::"), 10);
            AddV6RemotePermit(KeyMcastV6, W_LINK, "P5 ff02::/16", IPAddress.Parse("ff02::"), 16);
            AddV6RemotePermit(KeyDhcpV6Srv, W_DHCP, "P5 DHCPv6 server ff02::1:2/128 (via mcast rule)", IPAddress.Parse("ff05::"), 16);

            // P7 — optional LAN windows.
            if (allowLan)
            {
                // V4AddrMaskCond turns each prefix into a mask, e.g. /12 gives 0xFFF00000 and /16
                // gives 0xFFFF0000.
                AddV4RemotePermit(KeyLanV4A, W_LAN, "P7 10/8", IPAddress.Parse("10.0.0.0"), 8);
                AddV4RemotePermit(KeyLanV4B, W_LAN, "P7 172.16/12", IPAddress.Parse("172.16.0.0"), 12);
                AddV4RemotePermit(KeyLanV4C, W_LAN, "P7 192.168/16", IPAddress.Parse("192.168.0.0"), 16);
                AddV4RemotePermit(KeyLanV4Link, W_LAN, "P7 169.254/16", IPAddress.Parse("169.254.0.0"), 16);
                AddV6RemotePermit(KeyLanV6Ula, W_LAN, "P7 fc00::/7", IPAddress.Parse("fc00::"), 7);
            }

            // B1/B2 — catch-all block at the lowest weight, so every permit above overrides it.
            AddCatchAllBlock(KeyBlockV4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, "B1 block-all v4");
            // No conditions means every connection at the layer matches, so anything not caught by
            // a higher-weight permit is blocked.
            AddCatchAllBlock(KeyBlockV6, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6, "B2 block-all v6");

            // Nothing added above takes effect for traffic until this commit succeeds.
            Check(WfpNative.FwpmTransactionCommit0(_engine), "FwpmTransactionCommit0(arm)");
        }
        catch
        {
            // Abort then rethrow the original exception; TryAbort swallows its own failures so
            // they cannot mask it.
            TryAbort();
            throw;
        }
    }

    /// <summary>Phase P2 — add tunnel-LUID permits for an already-created adapter alias (e.g. "Wintun").</summary>
    public ulong ApplyTunnelLuid(string adapterAlias)
    {
        // Works before or without Arm because it opens the session and ensures the provider and
        // sublayer itself.
        Open();
        EnsureProviderAndSublayer();

        // A zero LUID is treated as failure even when the return code is success.
        var rc = WfpNative.ConvertInterfaceAliasToLuid(adapterAlias, out var luid);
        if (rc != WfpNative.ERROR_SUCCESS || luid == 0)
            throw new InvalidOperationException($"ConvertInterfaceAliasToLuid('{adapterAlias}') failed rc=0x{rc:X8} luid={luid} (adapter not up yet? run `arm`+wait, then `lup`).");

        Check(WfpNative.FwpmTransactionBegin0(_engine, 0), "FwpmTransactionBegin0(lup)");
        try
        {
            // Delete-then-add inside the transaction swaps the old LUID permits for new ones
            // atomically; on the first call the keys do not exist and the not-found result is
            // ignored.
            DeleteByKeyIgnoreMissing(KeyTunnelV4);
            DeleteByKeyIgnoreMissing(KeyTunnelV6);
            AddLuidPermit(KeyTunnelV4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, "P2 tunnel-LUID v4", luid);
            AddLuidPermit(KeyTunnelV6, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6, "P2 tunnel-LUID v6", luid);
            Check(WfpNative.FwpmTransactionCommit0(_engine), "FwpmTransactionCommit0(lup)");
        }
        catch
        {
            TryAbort();
            throw;
        }
        // Returns the resolved LUID so the caller can report which interface was permitted.
        return luid;
    }

    /// <summary>
    /// Returns false when no engine handle is open, without opening one; only KeyBlockV4 is probed.
    /// </summary>
    public bool IsArmed()
    {
        if (_engine == IntPtr.Zero) return false;
        var key = KeyBlockV4;
        var rc = WfpNative.FwpmFilterGetByKey0(_engine, ref key, out var p);
        if (rc == 0 && p != IntPtr.Zero)
        {
            // The filter returned by FwpmFilterGetByKey0 is engine-allocated and must be released
            // with FwpmFreeMemory0.
            WfpNative.FwpmFreeMemory0(ref p);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Deletes every known filter key, then the sublayer, then the provider, in one transaction;
    /// objects that are absent are skipped, so calling it twice or before Arm succeeds.
    /// </summary>
    public void Remove()
    {
        Open();
        Check(WfpNative.FwpmTransactionBegin0(_engine, 0), "FwpmTransactionBegin0(remove)");
        try
        {
            // Every key is tried regardless of what was added, e.g. the LAN keys when allowLan was
            // false, with not-found ignored.
            foreach (var key in AllFilterKeys())
                DeleteByKeyIgnoreMissing(key);

            var sub = SublayerKey;
            // The sublayer and provider are deleted after the filters that reference them; their
            // not-found codes are tolerated like the filters'.
            var rc = WfpNative.FwpmSubLayerDeleteByKey0(_engine, ref sub);
            if (rc != 0 && rc != WfpNative.FWP_E_SUBLAYER_NOT_FOUND) Check(rc, "FwpmSubLayerDeleteByKey0");

            var prov = ProviderKey;
            rc = WfpNative.FwpmProviderDeleteByKey0(_engine, ref prov);
            if (rc != 0 && rc != WfpNative.FWP_E_PROVIDER_NOT_FOUND) Check(rc, "FwpmProviderDeleteByKey0");

            Check(WfpNative.FwpmTransactionCommit0(_engine), "FwpmTransactionCommit0(remove)");
        }
        catch
        {
            TryAbort();
            throw;
        }
    }

    // ------------------------------------------------------ filter building

    private void AddFlagPermit(Guid key, Guid layer, ulong weight, string name, Guid condKey, uint flag)
    {
        // The using disposes the arena after AddFilter returns, freeing every buffer the
        // conditions and filter pointed into.
        using var a = new Arena();
        var conds = new[] { a.FlagCond(condKey, flag, WfpNative.FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ANY_SET) };
        AddFilter(key, layer, weight, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddEndpointPermit(IPAddress endpointV4, ushort port)
    {
        using var a = new Arena();
        // Conditions on different fields are ANDed by WFP, so the permit needs the exact /32
        // address, UDP, and the given remote port all at once.
        var conds = new[]
        {
            a.V4AddrMaskCond(WfpNative.FWPM_CONDITION_IP_REMOTE_ADDRESS, endpointV4, 32),
            a.Uint8Cond(WfpNative.FWPM_CONDITION_IP_PROTOCOL, WfpNative.IPPROTO_UDP),
            a.Uint16Cond(WfpNative.FWPM_CONDITION_IP_REMOTE_PORT, port),
        };
        AddFilter(KeyEndpointV4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, W_ENDPOINT,
            $"P3 endpoint {endpointV4}:{port}/UDP", WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddLuidPermit(Guid key, Guid layer, string name, ulong luid)
    {
        using var a = new Arena();
        // The interface LUID is a 64-bit value, so Uint64Cond stores it behind an arena pointer.
        var conds = new[] { a.Uint64Cond(WfpNative.FWPM_CONDITION_IP_LOCAL_INTERFACE, luid) };
        AddFilter(key, layer, W_TUNNEL, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddLocalUdpPortPermit(Guid key, Guid layer, ulong weight, string name, ushort localPort)
    {
        using var a = new Arena();
        var conds = new[]
        {
            a.Uint8Cond(WfpNative.FWPM_CONDITION_IP_PROTOCOL, WfpNative.IPPROTO_UDP),
            a.Uint16Cond(WfpNative.FWPM_CONDITION_IP_LOCAL_PORT, localPort),
        };
        AddFilter(key, layer, weight, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddV4RemotePermit(Guid key, ulong weight, string name, IPAddress net, int prefix)
    {
        using var a = new Arena();
        var conds = new[] { a.V4AddrMaskCond(WfpNative.FWPM_CONDITION_IP_REMOTE_ADDRESS, net, prefix) };
        AddFilter(key, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, weight, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddV6RemotePermit(Guid key, ulong weight, string name, IPAddress net, byte prefix)
    {
        using var a = new Arena();
        var conds = new[] { a.V6AddrMaskCond(WfpNative.FWPM_CONDITION_IP_REMOTE_ADDRESS, net, prefix) };
        AddFilter(key, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6, weight, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_PERMIT, conds, a);
    }

    private void AddCatchAllBlock(Guid key, Guid layer, string name)
    {
        using var a = new Arena();
        // An empty array makes Arena.Conditions return IntPtr.Zero and numFilterConditions 0.
        AddFilter(key, layer, W_BLOCK, name, WfpNative.FWP_ACTION_TYPE.FWP_ACTION_BLOCK, Array.Empty<WfpNative.FWPM_FILTER_CONDITION0>(), a);
    }

    private void AddFilter(Guid key, Guid layer, ulong weight, string name,
        WfpNative.FWP_ACTION_TYPE action, WfpNative.FWPM_FILTER_CONDITION0[] conds, Arena arena)
    {
        // The filter holds the provider key by pointer; it is allocated in the caller's arena so
        // it lives until the add call returns.
        var providerKeyPtr = arena.AllocStruct(ProviderKey);
        var f = new WfpNative.FWPM_FILTER0
        {
            filterKey = key,
            displayData = new WfpNative.FWPM_DISPLAY_DATA0 { name = name, description = "ZENLETEC_KS" },
            flags = 0,
            providerKey = providerKeyPtr,
            layerKey = layer,
            subLayerKey = SublayerKey,
            weight = arena.Uint64Value(weight),
            numFilterConditions = (uint)conds.Length,
            filterCondition = arena.Conditions(conds),
            action = new WfpNative.FWP_ACTION0 { type = action },
        };
        // The returned runtime filter id is discarded; filters are tracked only by their fixed
        // keys.
        var rc = WfpNative.FwpmFilterAdd0(_engine, ref f, IntPtr.Zero, out _);
        // A leftover filter with the same key is deleted and the add retried, so a repeated Arm
        // replaces old values such as a previous endpoint instead of failing.
        if (rc == WfpNative.FWP_E_ALREADY_EXISTS)
        {
            DeleteByKeyIgnoreMissing(key);
            rc = WfpNative.FwpmFilterAdd0(_engine, ref f, IntPtr.Zero, out _);
        }
        Check(rc, "FwpmFilterAdd0(" + name + ")");
    }

    /// <summary>
    /// Results are collected into a list before returning, so the enum handle is destroyed before
    /// the caller iterates.
    /// </summary>
    public IEnumerable<(Guid Key, string Name, ulong Weight, uint ActionType, Guid Layer, uint NumConditions)> EnumerateOurFilters()
    {
        Open();
        // No template is passed, so the enum covers all filters in the engine; the subLayerKey
        // check below keeps only this sublayer's.
        var rc = WfpNative.FwpmFilterCreateEnumHandle0(_engine, IntPtr.Zero, out var h);
        Check(rc, "FwpmFilterCreateEnumHandle0");
        var list = new List<(Guid, string, ulong, uint, Guid, uint)>();
        try
        {
            // Pages of 64 are read until a page comes back short or empty; e.g. 130 filters give
            // pages of 64, 64 and 2.
            const uint page = 64;
            while (true)
            {
                rc = WfpNative.FwpmFilterEnum0(_engine, h, page, out var items, out var count);
                Check(rc, "FwpmFilterEnum0");
                if (count == 0) break;
                for (int i = 0; i < (int)count; i++)
                {
                    // items is an array of pointers to FWPM_FILTER0 structures, one per entry.
                    var p = Marshal.ReadIntPtr(items, i * IntPtr.Size);
                    if (p == IntPtr.Zero) continue;
                    var f = Marshal.PtrToStructure<WfpNative.FWPM_FILTER0>(p);
                    if (f.subLayerKey != SublayerKey) continue; // only ours
                    var name = f.displayData.name ?? "(no-name)";
                    // effectiveWeight is read only when it is a UINT64 with a non-null pointer;
                    // otherwise 0 is reported.
                    var weight = f.effectiveWeight.type == WfpNative.FWP_DATA_TYPE.FWP_UINT64 && f.effectiveWeight.value != IntPtr.Zero
                        ? (ulong)Marshal.ReadInt64(f.effectiveWeight.value) : 0UL;
                    list.Add((f.filterKey, name, weight, (uint)f.action.type, f.layerKey, f.numFilterConditions));
                }
                // Each page is engine-allocated and freed before the next is requested.
                WfpNative.FwpmFreeMemory0(ref items);
                if (count < page) break;
            }
        }
        finally
        {
            // The enum handle is destroyed even when a page call throws.
            WfpNative.FwpmFilterDestroyEnumHandle0(_engine, h);
        }
        return list;
    }

    /// <summary>Read back the headline endpoint permit and check its condition values. Returns (ok, summary).</summary>
    public (bool Ok, string Summary) SelfCheckEndpoint(IPAddress expectedIp, ushort expectedPort)
    {
        Open();
        var key = KeyEndpointV4;
        var rc = WfpNative.FwpmFilterGetByKey0(_engine, ref key, out var p);
        // A missing filter is reported as a failed check rather than thrown.
        if (rc != 0 || p == IntPtr.Zero) return (false, $"endpoint filter not found (rc=0x{rc:X8})");
        try
        {
            var f = Marshal.PtrToStructure<WfpNative.FWPM_FILTER0>(p);
            IPAddress? ip = null; int? prefix = null; byte? proto = null; ushort? port = null;
            // The conditions form a contiguous array, so each is read at its index times the
            // marshalled structure size.
            var seg = Marshal.SizeOf<WfpNative.FWPM_FILTER_CONDITION0>();
            for (int i = 0; i < (int)f.numFilterConditions; i++)
            {
                var c = Marshal.PtrToStructure<WfpNative.FWPM_FILTER_CONDITION0>(f.filterCondition + i * seg);
                if (c.fieldKey == WfpNative.FWPM_CONDITION_IP_REMOTE_ADDRESS && c.conditionValue.type == WfpNative.FWP_DATA_TYPE.FWP_V4_ADDR_MASK)
                {
                    var m = Marshal.PtrToStructure<WfpNative.FWP_V4_ADDR_AND_MASK>(c.conditionValue.value);
                    ip = HostUintToIp(m.addr);
                    // Only an all-ones mask counts as /32; any other mask is recorded as -1 so the
                    // check fails.
                    prefix = m.mask == 0xFFFFFFFFu ? 32 : -1;
                }
                else if (c.fieldKey == WfpNative.FWPM_CONDITION_IP_PROTOCOL && c.conditionValue.type == WfpNative.FWP_DATA_TYPE.FWP_UINT8)
                    proto = (byte)(c.conditionValue.value.ToInt64() & 0xFF);
                else if (c.fieldKey == WfpNative.FWPM_CONDITION_IP_REMOTE_PORT && c.conditionValue.type == WfpNative.FWP_DATA_TYPE.FWP_UINT16)
                    port = (ushort)(c.conditionValue.value.ToInt64() & 0xFFFF);
            }
            // Every one of address, /32 mask, UDP and port must match; a missing condition leaves
            // its value null and fails the check.
            var ok = ip != null && ip.Equals(expectedIp) && prefix == 32 && proto == WfpNative.IPPROTO_UDP && port == expectedPort;
            return (ok, $"ip={ip} /32mask={(prefix == 32 ? "yes" : "NO")} proto={proto} port={port} (expected {expectedIp} UDP {expectedPort})");
        }
        finally
        {
            WfpNative.FwpmFreeMemory0(ref p);
        }
    }

    // ------------------------------------------------------------ internals

    private IntPtr _engine = IntPtr.Zero;

    private void TryAbort()
    {
        // Errors from the abort are discarded so the caller's original exception is the one
        // rethrown.
        try { if (_engine != IntPtr.Zero) WfpNative.FwpmTransactionAbort0(_engine); } catch { /* best-effort */ }
    }

    /// <summary>
    /// Remove deletes only the keys listed here, so a filter key added elsewhere must also appear
    /// in this list or it stays behind until the session closes.
    /// </summary>
    private static Guid[] AllFilterKeys() => new[]
    {
        KeyLoopbackV4, KeyLoopbackV6, KeyEndpointV4, KeyTunnelV4, KeyTunnelV6, KeyDhcpV4,
        KeyDhcpV6, KeyLinkLocalV6, KeyMcastV6, KeyDhcpV6Srv,
        KeyLanV4A, KeyLanV4B, KeyLanV4C, KeyLanV4Link, KeyLanV6Ula,
        KeyBlockV4, KeyBlockV6,
    };

    private void DeleteByKeyIgnoreMissing(Guid key)
    {
        var rc = WfpNative.FwpmFilterDeleteByKey0(_engine, ref key);
        // Not-found is success here, which lets Remove and ApplyTunnelLuid run whether or not the
        // filter exists.
        if (rc != 0 && rc != WfpNative.FWP_E_FILTER_NOT_FOUND) Check(rc, "FwpmFilterDeleteByKey0");
    }

    /// <summary>WFP returns the IPv4 address/mask as a 32-bit host-order value; the four bytes are
    /// laid out most significant first.</summary>
    private static IPAddress HostUintToIp(uint host) =>
        new(new[]
        {
            (byte)(host >> 24),
            (byte)(host >> 16),
            (byte)(host >> 8),
            (byte)host,
        });

    private static void Check(uint rc, string what)
    {
        // Any nonzero code throws, with the code in hex and the name of the failed call.
        if (rc != 0) throw new InvalidOperationException($"{what} failed: 0x{rc:X8}");
    }
}

/// <summary>Per-call unmanaged buffers, all freed on dispose (FWP_V4/V6_ADDR_MASK are unmanaged).</summary>
internal sealed class Arena : IDisposable
{
    /// <summary>
    /// Each pointer is recorded so Dispose can free it; callers never free arena memory themselves.
    /// </summary>
    public IntPtr Alloc(int bytes)
    {
        var p = Marshal.AllocHGlobal(bytes);
        _allocs.Add(p);
        return p;
    }

    public IntPtr AllocStruct<T>(T value) where T : struct
    {
        var p = Alloc(Marshal.SizeOf<T>());
        Marshal.StructureToPtr(value, p, false);
        return p;
    }

    public WfpNative.FWP_VALUE0 Uint64Value(ulong w)
    {
        // A UINT64 value is passed by reference, so the 8 bytes go in arena memory and only the
        // pointer is stored in the value.
        var p = Alloc(8);
        Marshal.WriteInt64(p, (long)w);
        return new WfpNative.FWP_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_UINT64, value = p };
    }

    public IntPtr Conditions(WfpNative.FWPM_FILTER_CONDITION0[] conds)
    {
        // Zero conditions yield a null pointer rather than a zero-length allocation.
        if (conds.Length == 0) return IntPtr.Zero;
        var size = Marshal.SizeOf<WfpNative.FWPM_FILTER_CONDITION0>();
        var p = Alloc(size * conds.Length);
        for (int i = 0; i < conds.Length; i++)
            Marshal.StructureToPtr(conds[i], p + i * size, false);
        return p;
    }

    /// <summary>
    /// The flag fits in the value field itself as a UINT32, so no allocation is needed; the same
    /// holds for the 8- and 16-bit conditions below.
    /// </summary>
    public WfpNative.FWPM_FILTER_CONDITION0 FlagCond(Guid key, uint flag, WfpNative.FWP_MATCH_TYPE match) => new()
    {
        fieldKey = key,
        matchType = match,
        conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_UINT32, value = (IntPtr)flag },
    };

    public WfpNative.FWPM_FILTER_CONDITION0 Uint8Cond(Guid key, byte v) => new()
    {
        fieldKey = key,
        matchType = WfpNative.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
        conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_UINT8, value = (IntPtr)v },
    };

    public WfpNative.FWPM_FILTER_CONDITION0 Uint16Cond(Guid key, ushort v) => new()
    {
        fieldKey = key,
        matchType = WfpNative.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
        conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_UINT16, value = (IntPtr)v },
    };

    /// <summary>
    /// Unlike the smaller types, a 64-bit condition value is referenced through a pointer.
    /// </summary>
    public WfpNative.FWPM_FILTER_CONDITION0 Uint64Cond(Guid key, ulong v)
    {
        var p = Alloc(8);
        Marshal.WriteInt64(p, (long)v);
        return new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = key,
            matchType = WfpNative.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_UINT64, value = p },
        };
    }

    public WfpNative.FWPM_FILTER_CONDITION0 V4AddrMaskCond(Guid key, IPAddress addr, int prefix)
    {
        var host = ToHostOrderUint(addr);
        // Worked: /8 gives -1 << 24 = 0xFF000000 and /32 gives shift 0 = 0xFFFFFFFF; /0 is
        // special-cased because C# masks an int shift count to five bits, so -1 << 32 would stay
        // all ones.
        var mask = prefix == 0 ? 0u : unchecked((uint)(-1 << (32 - prefix)));
        var blob = new WfpNative.FWP_V4_ADDR_AND_MASK { addr = host, mask = mask };
        var p = AllocStruct(blob);
        return new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = key,
            matchType = WfpNative.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_V4_ADDR_MASK, value = p },
        };
    }

    public WfpNative.FWPM_FILTER_CONDITION0 V6AddrMaskCond(Guid key, IPAddress addr, byte prefix)
    {
        // The 16 address bytes are copied in network order and the prefix length travels alongside
        // them instead of a mask.
        var bytes = addr.GetAddressBytes();
        var blob = new WfpNative.FWP_V6_ADDR_AND_MASK { addr = bytes, prefixLength = prefix };
        var p = AllocStruct(blob);
        return new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = key,
            matchType = WfpNative.FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_CONDITION_VALUE0 { type = WfpNative.FWP_DATA_TYPE.FWP_V6_ADDR_MASK, value = p },
        };
    }

    public static uint ToHostOrderUint(IPAddress addr)
    {
        var b = addr.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private readonly List<IntPtr> _allocs = new();

    public void Dispose()
    {
        // Frees every recorded buffer; clearing the list makes a second Dispose do nothing.
        foreach (var p in _allocs)
            if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        _allocs.Clear();
    }
}
