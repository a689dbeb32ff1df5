namespace AlviZa.Service.Vpn;

/// <summary>Fixed engine answers shared by the controller's paths.</summary>
internal static class EngineCommands
{
    /// <summary>The tunnel teardown could not be confirmed; no normal state may be reported.</summary>
    public static IpcResponse StopFailed() => new IpcResponse { Ok = false, State = "error", Error = "stop_failed" };
}
