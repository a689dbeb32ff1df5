namespace AlviZa.Api;

public static class KeyApi
{
    /// <summary>
    /// First and only entry; an override's trailing slash is trimmed, so callers can append paths.
    /// </summary>
    public static string BaseUrl => BaseUrls[0];
    // ALVIZA_API_URL (one URL, e.g. the key API stand-in) replaces the real host when set.
    public static string[] BaseUrls =>
        [Environment.GetEnvironmentVariable("ALVIZA_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.alviza.com"];

    public const int ConnectTimeoutMs = 15_000;
    public const int ReadTimeoutMs = 60_000;
    public static readonly int[] RetryDelaysMs = [1500, 3000];
}
