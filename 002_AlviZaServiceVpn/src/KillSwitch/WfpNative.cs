/*
 * Declares the Windows Filtering Platform and IP Helper interop surface: constants, enums and
 * sequential structs that mirror the native WFP layouts, plus DllImport entry points into
 * fwpuclnt.dll and iphlpapi.dll. A caller opens an engine handle with a session, adds the
 * provider, sublayer and filters, optionally inside a transaction, and then closes the handle.
 * Filters point at layers and conditions through the GUID fields declared here. Each Fwpm call
 * reports its status as a uint, to be compared against the error constants, rather than throwing.
 * Memory the engine returns through out pointers is released with FwpmFreeMemory0.
 */
using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn.KillSwitch;

/// <summary>
/// Windows Filtering Platform (WFP) constants, structures and P/Invoke declarations
/// used by the outbound kill switch.
/// </summary>
internal static class WfpNative
{
    public const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;
    public const uint FWPM_FILTER_FLAG_NONE = 0x00000000;
    /// <summary>
    /// With this flag, objects added through the engine handle are removed by WFP automatically
    /// when that handle closes or the process ends.
    /// </summary>
    public const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;
    public const byte IPPROTO_UDP = 17;
    public const uint RPC_C_AUTHN_WINNT = 10;

    /// <summary>
    /// Fwpm functions return zero on success; the FWP_E_ values are the nonzero codes a caller
    /// checks the returned uint against.
    /// </summary>
    public const uint ERROR_SUCCESS = 0;
    public const uint FWP_E_ALREADY_EXISTS = 0x80320009;
    public const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
    public const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
    public const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;

    /// <summary>
    /// Members after an explicit value continue counting from it, so FWP_BYTE_BLOB_TYPE is 12 and
    /// FWP_V6_ADDR_MASK is 257. The native engine reads these numbers directly, so reordering or
    /// renumbering breaks the type tags.
    /// </summary>
    public enum FWP_DATA_TYPE : uint
    {
        FWP_EMPTY = 0,
        FWP_UINT8,
        FWP_UINT16,
        FWP_UINT32,
        FWP_UINT64,
        FWP_BYTE_ARRAY16_TYPE = 11,
        FWP_BYTE_BLOB_TYPE,
        FWP_V4_ADDR_MASK = 256,
        FWP_V6_ADDR_MASK,
    }

    public enum FWP_ACTION_TYPE : uint
    {
        FWP_ACTION_BLOCK = 0x00001001,
        FWP_ACTION_PERMIT = 0x00001002,
    }

    public enum FWP_MATCH_TYPE : uint
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_GREATER,
        FWP_MATCH_LESS,
        FWP_MATCH_GREATER_OR_EQUAL,
        FWP_MATCH_LESS_OR_EQUAL,
        FWP_MATCH_RANGE,
        FWP_MATCH_FLAGS_ALL_SET,
        FWP_MATCH_FLAGS_ANY_SET,
        FWP_MATCH_FLAGS_NONE_SET,
    }

    // Well-known layer and condition GUIDs.
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4   = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6   = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    /// <summary>
    /// With FWP_MATCH_FLAGS_ALL_SET and a UINT32 value of FWP_CONDITION_FLAG_IS_LOOPBACK, this
    /// condition matches loopback traffic.
    /// </summary>
    public static readonly Guid FWPM_CONDITION_FLAGS            = new("632ce23b-5167-435c-86d7-e903684aa80c");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_ADDRESS  = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    public static readonly Guid FWPM_CONDITION_IP_PROTOCOL      = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT   = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_PORT    = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    /// <summary>
    /// This condition matches on an interface LUID carried as a 64-bit value, which
    /// ConvertInterfaceAliasToLuid produces.
    /// </summary>
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");

    /// <summary>
    /// Every struct uses sequential layout, so field order and field sizes must stay identical to
    /// the native definitions or the marshalled memory is misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_DISPLAY_DATA0
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string name;
        [MarshalAs(UnmanagedType.LPWStr)] public string description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public uint size;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SESSION0
    {
        public Guid   sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint   flags;
        public uint   txnWaitTimeoutInMSec;
        public uint   processId;
        public nint   sid;
        [MarshalAs(UnmanagedType.LPWStr)] public string username;
        /// <summary>
        /// Native BOOL is four bytes, so this field is an int rather than a bool.
        /// </summary>
        public int    kernelMode;
    }

    /// <summary>
    /// WFP expects both the IPv4 address and the mask as host-order integers, not network byte
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_V4_ADDR_AND_MASK
    {
        public uint addr;
        public uint mask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_V6_ADDR_AND_MASK
    {
        /// <summary>
        /// ByValArray marshalling needs an array of exactly 16 bytes; the field must be assigned
        /// before the struct is marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] addr;
        public byte prefixLength;
    }

    /// <summary>
    /// The type tag selects how the pointer-sized value is read. Small integers sit inline in it,
    /// while larger data such as address masks or blobs is referenced through it as a pointer to
    /// unmanaged memory that the caller must keep alive during the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_VALUE0
    {
        public FWP_DATA_TYPE type;
        public nint value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_CONDITION_VALUE0
    {
        public FWP_DATA_TYPE type;
        public nint value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_ACTION0
    {
        public FWP_ACTION_TYPE type;
        public Guid filterTypeOrCalloutKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER0
    {
        public Guid                  filterKey;
        public FWPM_DISPLAY_DATA0    displayData;
        public uint                  flags;
        /// <summary>
        /// Holds a pointer to a provider GUID, or zero when the filter has no provider.
        /// </summary>
        public nint                  providerKey;
        public FWP_BYTE_BLOB         providerData;
        public Guid                  layerKey;
        public Guid                  subLayerKey;
        /// <summary>
        /// A weight of type FWP_EMPTY lets the engine choose the filter's weight itself.
        /// </summary>
        public FWP_VALUE0            weight;
        public uint                  numFilterConditions;
        public nint                  filterCondition;
        public FWP_ACTION0           action;
        public Guid                  providerContextKey;
        public nint                  reserved;
        /// <summary>
        /// filterId and effectiveWeight are filled in by the engine, not by the caller.
        /// </summary>
        public ulong                 filterId;
        public FWP_VALUE0            effectiveWeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_PROVIDER0
    {
        public Guid             providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint             flags;
        public FWP_BYTE_BLOB    providerData;
        [MarshalAs(UnmanagedType.LPWStr)] public string serviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SUBLAYER0
    {
        public Guid             subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint             flags;
        public nint             providerKey;
        public FWP_BYTE_BLOB    providerData;
        /// <summary>
        /// Within a layer, a sublayer with a higher weight is evaluated before one with a lower
        /// weight.
        /// </summary>
        public ushort           weight;
    }

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmEngineOpen0(
        [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
        uint authnService,
        nint authIdentity,
        ref FWPM_SESSION0 session,
        out nint engineHandle);

    [DllImport("fwpuclnt.dll")] public static extern uint FwpmEngineClose0(nint engineHandle);

    /// <summary>
    /// Adds made between Begin and Commit take effect together, and Abort discards them as a group.
    /// </summary>
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionCommit0(nint engineHandle);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionAbort0(nint engineHandle);

    [DllImport("fwpuclnt.dll")] public static extern uint FwpmProviderAdd0(nint engineHandle, ref FWPM_PROVIDER0 provider, nint sd);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FWPM_SUBLAYER0 subLayer, nint sd);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterAdd0(nint engineHandle, ref FWPM_FILTER0 filter, nint sd, out ulong id);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);
    /// <summary>
    /// The filter returned here is allocated by the engine and must be released with
    /// FwpmFreeMemory0, which also sets the pointer to zero.
    /// </summary>
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterGetByKey0(nint engineHandle, ref Guid key, out nint filter);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, ref Guid key);
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmProviderDeleteByKey0(nint engineHandle, ref Guid key);
    [DllImport("fwpuclnt.dll")] public static extern void FwpmFreeMemory0(ref nint p);
    /// <summary>
    /// Enumeration runs Create, then FilterEnum0 until it returns fewer entries than requested,
    /// then Destroy. Each entries array must be freed, and a zero template enumerates every filter.
    /// </summary>
    [DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterCreateEnumHandle0(nint engineHandle, nint enumTemplate, out nint enumHandle);

    /// <summary>
    /// Converts a network adapter alias into the LUID used by the local-interface condition.
    /// </summary>
    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    public static extern uint ConvertInterfaceAliasToLuid(
        [MarshalAs(UnmanagedType.LPWStr)] string interfaceAlias, out ulong interfaceLuid);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterEnum0(
        nint engineHandle, nint enumHandle, uint numEntriesRequested,
        out nint entries, out uint numEntriesReturned);

    [DllImport("fwpuclnt.dll")]
    public static extern uint FwpmFilterDestroyEnumHandle0(nint engineHandle, nint enumHandle);
}
