namespace AlviZa.Api;

public static class KeyApi
{
    public static string BaseUrl => BaseUrls[0];
    public static readonly string[] BaseUrls = ["https://api.alviza.com"];

    public const int ConnectTimeoutMs = 15_000;
    public const int ReadTimeoutMs = 60_000;
    public static readonly int[] RetryDelaysMs = [1500, 3000];
}
