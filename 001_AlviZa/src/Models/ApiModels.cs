namespace AlviZa.Models;

// JSON- и состоянийные модели ответов сервера.

/// <summary>Маскировка (cloak) в ответе устройства.</summary>
public sealed record ApiCloak(string Weight, int Rank);

/// <summary>Routing-link (рекомендованный узел).</summary>
public sealed record ApiLink(string Host, int Port, string Uuid, string? Sni, string? Path, bool Recommended);

/// <summary>
/// Сервер в каталоге устройства. Cloak и Link могут отсутствовать (null).
/// </summary>
public sealed record ApiServer(
    string Host, string Country, string Label, string Config, string Address,
    ApiCloak? Cloak, ApiLink? Link = null);

/// <summary>Активация успешна: bearer-токен + начальный каталог.</summary>
public sealed record ActivateOk(
    string BearerToken, string Plan, int DeviceLimit, int DeviceCount, long ExpiresAt, long Now,
    IReadOnlyList<ApiServer> Servers);

/// <summary>Статус устройства.</summary>
public sealed record StatusOk(
    bool Valid, long Now, long? ExpiresAt, string? Plan,
    IReadOnlyList<ApiServer> Servers, string? Reason);
