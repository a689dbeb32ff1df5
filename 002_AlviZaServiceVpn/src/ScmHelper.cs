using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn;

/// <summary>
/// The tunnel's own Windows service through the Service Control Manager (advapi32):
/// an own-process, demand-start service running <c>&lt;exe&gt; /tunnel &lt;conf&gt;</c>, set up the way
/// the embeddable tunnel needs it (Nsi/TcpIp dependencies, unrestricted service SID).
/// </summary>
internal static class ScmHelper
{
    /// <summary>
    /// SCM dwCurrentState values, which start at 1; QueryState uses 0 for "absent or unknown".
    /// </summary>
    public const uint SERVICE_START_PENDING = 2u;
    public const uint SERVICE_RUNNING = 4u;
    public const uint SERVICE_STOPPED = 1u;
    private const uint SERVICE_STOP_PENDING = 3u;

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_ALL_ACCESS = 0xF01FF;
    private const uint SERVICE_STOP = 0x0020;
    private const uint DELETE = 0x00010000;
    private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    private const uint SERVICE_DEMAND_START = 0x00000003;
    private const uint SERVICE_ERROR_NORMAL = 0x00000001;
    private const uint SERVICE_CONTROL_STOP = 0x00000001;
    private const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;
    private const uint SERVICE_SID_TYPE_UNRESTRICTED = 1;
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    /// <summary>
    /// A double-null-terminated list: each name ends in \0 and an empty name ends the list.
    /// </summary>
    private const string Dependencies = "Nsi\0TcpIp\0\0";

    /// <summary>
    /// About 40 polls at most before StopAndWait gives up.
    /// </summary>
    private const int StopTimeoutMs = 10000;
    private const int StopPollMs = 250;

    /// <summary>Creates the service (or re-points an existing one, stopping it first so the new config
    /// is read) with <paramref name="binPath"/> and starts it. Throws on any SCM failure.</summary>
    public static void InstallAndStart(string name, string binPath)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("the tunnel service needs the Windows Service Control Manager");

        // Create rights are asked for up front so one handle serves both the re-point and the
        // create branch.
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
        if (scm == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager");
        try
        {
            // Full access because an existing service is stopped, reconfigured, given its SID type
            // and started on this handle.
            var svc = OpenService(scm, name, SERVICE_ALL_ACCESS);
            if (svc != 0)
            {
                try
                {
                    // A running service keeps its old binary path, so it must be stopped before
                    // the change can take effect on the next start.
                    StopAndWait(svc, name);
                    // The null string arguments leave load order group, account, password and
                    // display name as they were.
                    if (!ChangeServiceConfig(svc, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                            binPath, null, 0, Dependencies, null, null, null))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "ChangeServiceConfig");
                    ConfigureAndStart(svc);
                }
                finally { CloseServiceHandle(svc); }
                return;
            }
            // Read at once, before another P/Invoke overwrites the last error; only "does not
            // exist" leads on to CreateService.
            int err = Marshal.GetLastWin32Error();
            if (err != ERROR_SERVICE_DOES_NOT_EXIST) throw new Win32Exception(err, "OpenService");

            // The display name is the service name.
            svc = CreateService(scm, name, name, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START,
                SERVICE_ERROR_NORMAL, binPath, null, 0, Dependencies, null, null);
            if (svc == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateService");
            try { ConfigureAndStart(svc); }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>0 when the service is absent (or the SCM cannot be asked), else its dwCurrentState.
    /// Never throws.</summary>
    public static uint QueryState(string name)
    {
        if (!OperatingSystem.IsWindows()) return 0u;
        nint scm = 0, svc = 0;
        try
        {
            scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scm == 0) return 0u;
            svc = OpenService(scm, name, SERVICE_QUERY_STATUS);
            if (svc == 0) return 0u;
            var status = new SERVICE_STATUS();
            // A failed status query also gives 0, so callers cannot tell it from an absent
            // service.
            return QueryServiceStatus(svc, ref status) ? status.dwCurrentState : 0u;
        }
        catch
        {
            return 0u;
        }
        finally
        {
            if (svc != 0) CloseServiceHandle(svc);
            if (scm != 0) CloseServiceHandle(scm);
        }
    }

    /// <summary>Stops the service, waits for STOPPED and deletes it. An absent service is success.
    /// Throws when the stop is not confirmed within the timeout or the SCM refuses.</summary>
    public static void StopAndDelete(string name)
    {
        if (!OperatingSystem.IsWindows()) return; // no SCM: the service cannot exist

        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager");
        try
        {
            // Only the rights that StopAndWait and DeleteService need.
            var svc = OpenService(scm, name, SERVICE_STOP | SERVICE_QUERY_STATUS | DELETE);
            if (svc == 0)
            {
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_SERVICE_DOES_NOT_EXIST) return;
                throw new Win32Exception(err, "OpenService");
            }
            try
            {
                // Stopped first, because deleting a running service only marks it and it lingers
                // until it stops.
                StopAndWait(svc, name);
                if (!DeleteService(svc))
                {
                    int err = Marshal.GetLastWin32Error();
                    // A delete already pending from an earlier call counts as success.
                    if (err != ERROR_SERVICE_MARKED_FOR_DELETE) throw new Win32Exception(err, "DeleteService");
                }
            }
            finally { CloseServiceHandle(svc); }
        }
        finally { CloseServiceHandle(scm); }
    }

    private static void ConfigureAndStart(nint svc)
    {
        // Set on both install paths, since ChangeServiceConfig does not touch the SID type.
        var sidInfo = new SERVICE_SID_INFO { dwServiceSidType = SERVICE_SID_TYPE_UNRESTRICTED };
        if (!ChangeServiceConfig2(svc, SERVICE_CONFIG_SERVICE_SID_INFO, ref sidInfo))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "ChangeServiceConfig2(sid)");
        if (!StartService(svc, 0, 0))
        {
            int err = Marshal.GetLastWin32Error();
            // A service that is already running counts as started.
            if (err != ERROR_SERVICE_ALREADY_RUNNING) throw new Win32Exception(err, "StartService");
        }
    }

    /// <summary>Asks for a stop (again while a start is still pending) until the SCM reports STOPPED.</summary>
    private static void StopAndWait(nint svc, string name)
    {
        // TickCount64 is monotonic and does not wrap, so the deadline holds across clock changes.
        var deadline = Environment.TickCount64 + StopTimeoutMs;
        var status = new SERVICE_STATUS();
        while (true)
        {
            if (!QueryServiceStatus(svc, ref status))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "QueryServiceStatus");
            if (status.dwCurrentState == SERVICE_STOPPED) return;
            // No stop is sent again while one is pending; the ControlService result is ignored and
            // the next poll decides.
            if (status.dwCurrentState != SERVICE_STOP_PENDING)
                ControlService(svc, SERVICE_CONTROL_STOP, ref status); // refused while start-pending: retried
            // The deadline is checked after the query, so reaching STOPPED on the last poll still
            // succeeds; the message carries the last state seen.
            if (Environment.TickCount64 >= deadline)
                throw new TimeoutException($"service '{name}' did not reach STOPPED within {StopTimeoutMs / 1000}s (state {status.dwCurrentState})");
            Thread.Sleep(StopPollMs);
        }
    }

    /// <summary>
    /// Seven DWORDs in the Win32 SERVICE_STATUS order; reordering fields breaks dwCurrentState.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_SID_INFO
    {
        public uint dwServiceSidType;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenSCManagerW")]
    private static extern nint OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenServiceW")]
    private static extern nint OpenService(nint scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateServiceW")]
    private static extern nint CreateService(nint scManager, string serviceName, string displayName, uint desiredAccess,
        uint serviceType, uint startType, uint errorControl, string binaryPathName, string? loadOrderGroup,
        nint tagId, string? dependencies, string? serviceStartName, string? password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfigW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig(nint service, uint serviceType, uint startType, uint errorControl,
        string? binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies, string? serviceStartName,
        string? password, string? displayName);

    /// <summary>
    /// No CharSet is needed because SERVICE_SID_INFO holds no strings.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig2(nint service, uint infoLevel, ref SERVICE_SID_INFO info);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartServiceW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartService(nint service, uint numServiceArgs, nint serviceArgVectors);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatus(nint service, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ControlService(nint service, uint control, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(nint handle);
}
