namespace GC.Services;

/// <summary>进程内共用的 HttpClient：避免每次请求新建连接池。</summary>
public static class SharedHttpClientFactory
{
    private static readonly HttpClient Default = Create(TimeSpan.FromSeconds(15));
    private static readonly HttpClient LongTimeout = Create(TimeSpan.FromMinutes(10));

    public static HttpClient GetDefault() => Default;
    public static HttpClient GetLongTimeout() => LongTimeout;

    private static HttpClient Create(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GC/" + LauncherRuntimeInfo.CurrentLauncherVersion);
        return http;
    }
}
