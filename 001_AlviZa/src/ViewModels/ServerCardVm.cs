using AlviZa.Services;

namespace AlviZa.ViewModels;

/// <summary>One server card of the main view's list.</summary>
public sealed class ServerCardVm
{
    public ServerCardVm(StoredServer server) => Server = server;

    /// <summary>The kept catalog entry behind the card.</summary>
    public StoredServer Server { get; }

    public string Title => string.IsNullOrWhiteSpace(Server.Label) ? Server.Host : Server.Label;

    public string Host => Server.Host;

    public string Country => Server.Country ?? "";
}
