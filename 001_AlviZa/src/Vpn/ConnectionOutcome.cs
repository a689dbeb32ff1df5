namespace AlviZa.Vpn;

/// <summary>How a connection attempt reaches the server.</summary>
public enum AttemptTransport
{
    Direct,
    Link,
}

/// <summary>Result of a single connection attempt.</summary>
public enum ConnectionOutcome
{
    Pending,
    Connected,
    TryNext,
    Stop,
}
