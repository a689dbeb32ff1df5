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

/// <summary>Результат вызова API: значение (Ok) или ошибка (Fail).</summary>
public sealed class ApiOutcome<T>
{
    /// <summary>
    /// Private so that instances come only from the Ok and Fail factories below.
    /// </summary>
    private ApiOutcome(T? value, ApiError? error)
    {
        Value = value;
        Error = error;
    }

    /// <summary>Значение успешного ответа; null при ошибке.</summary>
    public T? Value { get; }

    /// <summary>Ошибка; null при успехе.</summary>
    public ApiError? Error { get; }

    /// <summary>
    /// Success depends on Error alone, so an Ok built with a null value still reports IsOk.
    /// </summary>
    public bool IsOk => Error is null;

    public static ApiOutcome<T> Ok(T value) => new(value, null);

    /// <summary>
    /// Value becomes default(T): null for reference types, zero-like for value types such as int.
    /// </summary>
    public static ApiOutcome<T> Fail(ApiError error) => new(default, error);
}

/// <summary>Ошибка API: сеть, сервер или код ошибки из тела ответа.</summary>
public abstract record ApiError
{
    /// <summary>Ни один хост не ответил.</summary>
    public sealed record Network(string Message) : ApiError;

    /// <summary>Непонятный ответ или неизвестный код ошибки.</summary>
    public sealed record ServerError(string? Message) : ApiError;

    /// <summary>
    /// Parameterless records compare equal by type alone, so any two InvalidFormat instances are
    /// equal.
    /// </summary>
    public sealed record InvalidFormat : ApiError;

    public sealed record NotFound : ApiError;

    public sealed record Revoked : ApiError;

    public sealed record Expired : ApiError;

    public sealed record DeviceRemoved : ApiError;

    /// <summary>Лимит устройств ключа исчерпан: limit из detail, active — занято.</summary>
    public sealed record DeviceLimitReached(int Limit, int Active) : ApiError;

    public sealed record InvalidToken : ApiError;
}
