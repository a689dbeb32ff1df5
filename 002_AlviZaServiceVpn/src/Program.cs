using System.ServiceProcess;

namespace AlviZa.Service.Vpn;

/// <summary>
/// The service's start. <c>/tunnel &lt;conf&gt;</c> is the tunnel service process that
/// <see cref="TunnelController"/> installs; started by the SCM it runs as the Windows service
/// <c>AlviZaService</c>; otherwise the same host runs in the console until Ctrl+C.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "/tunnel")
            return NativeMethods.WireGuardTunnelService(File.ReadAllText(args[1]), Ipc.TunnelName) ? 0 : 1;

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new ManagerService());
            return 0;
        }

        var host = new ServiceHost(new TunnelController());
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        host.Start();
        Console.WriteLine($"AlviZa service host: serving pipe '{Ipc.PipeName}'; Ctrl+C stops.");
        stop.Wait();
        host.Stop();
        return 0;
    }

    private sealed class ManagerService : ServiceBase
    {
        private readonly ServiceHost _host = new(new TunnelController());

        public ManagerService()
        {
            ServiceName = Ipc.ManagerServiceName;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args) => _host.Start();
        protected override void OnStop() => _host.Stop();
        protected override void OnShutdown() => _host.Stop();
    }
}
