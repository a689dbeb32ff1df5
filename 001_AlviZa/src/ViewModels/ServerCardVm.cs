using System.ComponentModel;
using AlviZa.Services;

namespace AlviZa.ViewModels;

/// <summary>One server card of the main view's list.</summary>
public sealed class ServerCardVm : INotifyPropertyChanged
{
    private string _ping = "";

    public ServerCardVm(StoredServer server) => Server = server;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The kept catalog entry behind the card.</summary>
    public StoredServer Server { get; }

    public string Title => string.IsNullOrWhiteSpace(Server.Label) ? Server.Host : Server.Label;

    public string Host => Server.Host;

    public string Country => Server.Country ?? "";

    /// <summary>The card draws the Swedish flag (CountryFlags).</summary>
    public bool IsSweden => CountryFlags.IsSweden(Country);

    /// <summary>"Ping: 47 ms", "Ping: NS" when the host did not answer, "" until measured
    /// (shown through PingValueConverter).</summary>
    public string Ping
    {
        get => _ping;
        private set
        {
            if (_ping == value) return;
            _ping = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ping)));
        }
    }

    /// <summary>The measured round trip in ms; null until measured or when the host did not answer.</summary>
    internal long? PingMs { get; private set; }

    internal void SetPing(long? ms)
    {
        PingMs = ms;
        Ping = ms is { } v ? $"Ping: {v} ms" : "Ping: NS";
    }
}
