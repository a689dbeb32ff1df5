/*
 * Holds the fixed names for the executables, pipe, manager service, tunnel, adapters,
 * single-instance mutex and show-window event, all as constants in one place.
 */
namespace AlviZa.Build;

public static class BuildIdentity
{
    public const string DirectoryName = "AlviZa";
    public const string PipeName = "AlviZaService";
    public const string ManagerServiceName = "AlviZaService";
    public const string TunnelName = "AlviZa";
    public const string UiExeName = "AlviZa.exe";
    public const string ServiceExeName = "AlviZa.Service.exe";
    public const string DisplayName = "AlviZa";
    public const string LinkInterfaceName = "ZenletecLink";
    public const string MutexName = "AlviZa.SingleInstance";
    public const string ShowEventName = "AlviZa.ShowWindow";
    public const string SetupAdapterName = "AlviZaSetup";

    /// <summary>
    /// IsSmoke is always false and ScopeGuid returns its argument unchanged, so any caller
    /// branching on either takes the ordinary path.
    /// </summary>
    public static bool IsSmoke => false;
    public static Guid ScopeGuid(Guid original) => original;
}
