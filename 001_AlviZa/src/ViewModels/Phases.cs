using AlviZa.Models;

namespace AlviZa.ViewModels;

/// <summary>
/// Connection status phases.
/// </summary>
public enum ConnectPhase
{
    Disconnected,
    Connecting,
    Connected,
    Error,
    Disconnecting,
}

/// <summary>Activation phases.</summary>
public enum ActivationPhase
{
    Idle,
    Running,
    Error,
    Success,
}

/// <summary>Purchase dialog phases.</summary>
public enum PurchasePhase
{
    EmailStep,
    Creating,
    AwaitingPayment,
    Activating,
    Success,
    Error,
}
