/*
 * Runs a request loop and a timer loop around one TunnelController. ServeAsync accepts pipe
 * clients and hands each to ServeClientAsync, which reads one JSON line, routes it through Handle
 * and writes one JSON line back. DriveAsync wakes every second and calls the controller's periodic
 * members. Both loops watch _cts; Stop cancels it, waits briefly, then shuts the controller down.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace AlviZa.Service.Vpn;

/// <summary>
/// Serves the app's pipe (one JSON <see cref="IpcRequest"/> line in, one <see cref="IpcResponse"/>
/// line out) against one <see cref="TunnelController"/>, and drives its periodic members:
/// Tick and the kill-switch watchdog every second, the health/APC/data-plane pass every health period.
/// </summary>
internal sealed class ServiceHost
{
    /// <summary>
    /// Seconds between health passes; DriveAsync runs them when its counter is a multiple of this.
    /// </summary>
    private const int HealthPeriodSec = 5;
    private readonly TunnelController _controller;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private Task? _serve, _drive;

    public ServiceHost(TunnelController controller, string pipeName = Ipc.PipeName)
    {
        _controller = controller;
        _pipeName = pipeName;
    }

    public void Start()
    {
        SvcLog.Write($"host: serving pipe {_pipeName}");
        _serve = Task.Run(ServeAsync);
        _drive = Task.Run(DriveAsync);
    }

    /// <summary>Stops serving and driving, then tears the tunnel down.</summary>
    public void Stop()
    {
        _cts.Cancel();
        // Waits up to 5 seconds for both loops, ignoring failures; the controller is shut down
        // even if they have not finished.
        try { Task.WaitAll(new[] { _serve, _drive }.OfType<Task>().ToArray(), TimeSpan.FromSeconds(5)); } catch { }
        _controller.Shutdown();
        SvcLog.Write("host: stopped");
    }

    /// <summary>
    /// A missing config goes in as an empty string; an unknown command gets an error response
    /// without touching the controller.
    /// </summary>
    internal IpcResponse Handle(IpcRequest request) => request.Cmd switch
    {
        "connect" => _controller.Connect(request.Config ?? "", request.AltConfig, request.HeavyConfig,
            request.KillSwitch, request.KillSwitchAllowLocalNetwork),
        "disconnect" => _controller.Disconnect(),
        "status" => _controller.Status(),
        _ => new IpcResponse { Ok = false, State = "error", Error = "unknown_command: " + request.Cmd },
    };

    private async Task ServeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // A fresh pipe instance for each client; on a creation or accept failure the loop
                // waits 1 second and tries again, and cancellation ends it.
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                SvcLog.Write("host: pipe accept failed: " + e.Message);
                try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); } catch { return; }
                continue;
            }
            // The client is served on its own task so the next instance is created at once; that
            // task is not awaited.
            _ = Task.Run(() => ServeClientAsync(pipe));
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            IpcResponse response;
            try
            {
                // leaveOpen keeps the pipe usable after the reader is disposed so the response can
                // still be written; the await using disposes the pipe itself.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                var line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                // A client that closes without sending a line gets no response.
                if (line == null) return;
                var request = JsonSerializer.Deserialize<IpcRequest>(line) ?? throw new InvalidDataException("empty request");
                response = Handle(request);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                SvcLog.Write("host: request failed: " + e.Message);
                // Parse and handler errors still get an error response; cancellation sends none.
                response = new IpcResponse { Ok = false, State = "error", Error = "request_failed: " + e.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response) + "\n");
                await pipe.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
                await pipe.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
            catch { /* the client went away */ }
        }
    }

    /// <summary>On Windows the elevated service's pipe lets signed-in users' apps in; elsewhere
    /// (the ACL types throw there) the pipe is plain.</summary>
    private NamedPipeServerStream CreatePipe()
    {
        // MaxAllowedServerInstances lets new instances be created while earlier clients are still
        // being served.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // SYSTEM and Administrators get full control; authenticated users get read and write.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task DriveAsync()
    {
        for (long second = 1; !_cts.IsCancellationRequested; second++)
        {
            try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            try
            {
                _controller.Tick();
                _controller.KillSwitchWatchdogTick();
                // second counts completed 1-second waits, so at 5, 10, 15… the health, APC and
                // data-plane calls also run; an exception in any call skips only the rest of that
                // pass.
                if (second % HealthPeriodSec != 0) continue;
                _controller.HealthTick();
                _controller.ObserveApc();
                _controller.ActApc();
                // Not awaited: the data-plane check runs on while the loop continues, and its
                // faults are not caught here.
                _ = _controller.VerifyDataPlaneAsync();
            }
            catch (Exception e) { SvcLog.Write("host: periodic pass failed: " + e.Message); }
        }
    }
}
