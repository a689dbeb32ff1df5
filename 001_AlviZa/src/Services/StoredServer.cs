using AlviZa.Models;

namespace AlviZa.Services;

/// <summary>
/// A server of the kept catalog: the <see cref="ApiServer"/> fields, with its cloak and
/// link flattened so the entry round-trips through JSON.
/// </summary>
public sealed class StoredServer
{
    public string Host { get; set; } = "";
    public string? Country { get; set; }
    public string? Label { get; set; }
    public string Config { get; set; } = "";
    public string Address { get; set; } = "";

    public string? CloakWeight { get; set; }
    public int CloakRank { get; set; } = -1;

    public string? LinkHost { get; set; }
    public int LinkPort { get; set; }
    public string? LinkUuid { get; set; }
    public string? LinkSni { get; set; }
    public string? LinkPath { get; set; }
    public bool LinkRecommended { get; set; }

    public static StoredServer From(ApiServer s) => new()
    {
        Host = s.Host,
        Country = s.Country,
        Label = s.Label,
        Config = s.Config,
        Address = s.Address,
        CloakWeight = s.Cloak?.Weight,
        CloakRank = s.Cloak?.Rank ?? -1,
        LinkHost = s.Link?.Host,
        LinkPort = s.Link?.Port ?? 0,
        LinkUuid = s.Link?.Uuid,
        LinkSni = s.Link?.Sni,
        LinkPath = s.Link?.Path,
        LinkRecommended = s.Link?.Recommended ?? false,
    };
}
