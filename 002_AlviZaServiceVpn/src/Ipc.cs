using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn;

public static class Ipc
{
    /// <summary>
    /// The pipe and the manager service share one name; the tunnel name is separate.
    /// </summary>
    public const string PipeName = "AlviZaService";
    public const string ManagerServiceName = "AlviZaService";
    public const string TunnelName = "AlviZa";
}

internal static class NativeMethods
{
    /// <summary>
    /// The result is marshalled as a one-byte bool (I1), not a four-byte BOOL.
    /// </summary>
    [DllImport("tunnel.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool WireGuardTunnelService(
        [MarshalAs(UnmanagedType.LPWStr)] string confText,
        [MarshalAs(UnmanagedType.LPWStr)] string tunnelName);
}
