namespace AlviZa.Service.Vpn;

/// <summary>One request line on the pipe.</summary>
public sealed class IpcRequest
{
    public string Cmd { get; set; } = "";            // "connect" | "disconnect" | "status"
    public string? Config { get; set; }
    public string? AltConfig { get; set; }
    public string? HeavyConfig { get; set; }
    public bool KillSwitch { get; set; }
    public bool KillSwitchAllowLocalNetwork { get; set; } = true;
}

/// <summary>One response line on the pipe.</summary>
public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string State { get; set; } = "";
    public string? Error { get; set; }
    public bool CanFailover { get; set; }
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public long HandshakeAgeSec { get; set; }
}
