using System.Text.Json;
using GC.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GC.UI.Server;

/// <summary>
/// GC-UI 调用的后端：只监听 127.0.0.1，每个 /api 请求都要带本会话的令牌。
/// </summary>
public static partial class BackendServer
{
    /// <summary>建好但未启动的服务；调用方 StartAsync。</summary>
    public static WebApplication Start(string[] args, int port)
    {
        var token = Environment.GetEnvironmentVariable("GC_UI_TOKEN") ?? "";
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        var app = builder.Build();
        var services = new AppServices(AppPaths.Discover());

        app.Use(async (context, next) =>
        {
            // 令牌为空时一律拒绝，不让任何人无令牌调用。
            if (token.Length == 0 || context.Request.Headers[GcUiContract.TokenHeader] != token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });

        var proof = GcUiContract.DeriveSessionProof(token);
        app.MapGet("/api/health", () => Results.Json(new
        {
            ok = true,
            version = LauncherRuntimeInfo.CurrentLauncherVersion,
            platform = LauncherRuntimeInfo.CurrentRid,
            uiAvailable = services.Avalonia.IsAvailable,
            uiError = services.Avalonia.LastError,
            sessionProof = proof,
        }));
        MapModelWindowRoutes(app, services);
        MapUpdateRoutes(app, services);
        return app;
    }

    /// <summary>POST /api/models/{id}/launch（BackendServer.Launch.cs）。</summary>
    static partial void MapModelWindowRoutes(WebApplication app, AppServices services);

    /// <summary>/api/update/check 与 /api/launcher/redownload（BackendServer.Update.cs）。</summary>
    static partial void MapUpdateRoutes(WebApplication app, AppServices services);
}
