using System.Diagnostics;
using System.Text.Json;
using GC.Models;
using GC.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GC.UI.Server;

/// <summary>
/// GC-UI 调用的后端：只监听 127.0.0.1，每个 /api 请求都要带本会话的令牌。
/// 每条路由只把 DTO 接到已有的服务上；失败时回服务自己的说明与 4xx。
/// </summary>
public static partial class BackendServer
{
    private static readonly HttpClient Http = SharedHttpClientFactory.GetDefault();

    /// <summary>建好但未启动的服务；调用方 StartAsync。</summary>
    public static WebApplication Start(string[] args, int port) => Start(args, port, AppPaths.Discover());

    public static WebApplication Start(string[] args, int port, AppPaths paths)
    {
        var token = Environment.GetEnvironmentVariable("GC_UI_TOKEN") ?? "";
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        var app = builder.Build();
        var services = new AppServices(paths);
        var downloads = services.DownloadModule.Downloads;
        // 语言一换，任务的状态文字跟着换。
        L.I.LanguageChanged += () => { foreach (var job in downloads.Jobs.ToArray()) job.RefreshText(); };

        app.Use(async (context, next) =>
        {
            // 令牌为空时一律拒绝，不让任何人无令牌调用。
            if (token.Length == 0 || context.Request.Headers[GcUiContract.TokenHeader] != token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            try { await next(context); }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                await Fail(ex.Message).ExecuteAsync(context);
            }
        });

        var proof = GcUiContract.DeriveSessionProof(token);
        app.MapGet("/api/health", () => new HealthDto(true, LauncherRuntimeInfo.CurrentLauncherVersion,
            LauncherRuntimeInfo.CurrentRid, services.Avalonia.IsAvailable, services.Avalonia.LastError, proof));

        // ---- 本地模型 ----
        app.MapGet("/api/models", () => services.Models.Scan().Select(ToDto));
        app.MapGet("/api/models/{id}/preview", (string id) =>
            services.Models.Find(id) is { } p && File.Exists(p.PreviewPath)
                ? Results.File(p.PreviewPath, "image/png")
                : Results.NotFound());
        app.MapDelete("/api/models/{id}", (string id) =>
            services.Models.Delete(id) ? Results.Ok(new { ok = true }) : Fail(L.I["未找到该模型"], StatusCodes.Status404NotFound));

        // ---- 模型源 ----
        var settings = services.Settings;
        app.MapGet("/api/sources", () => settings.Current.Sources.Select(ToDto));
        app.MapPost("/api/sources", (UrlRequest request) =>
        {
            var url = request.Url?.Trim() ?? "";
            if (url.Length == 0) return Fail(L.I["dl.error.emptyUrl"]);
            var source = settings.Current.Sources.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
            if (source is null)
            {
                source = new ModelSource { Id = Guid.NewGuid().ToString("N")[..8], Name = DeriveName(url), Url = url };
                settings.Current.Sources.Add(source);
                settings.Save();
            }
            return Results.Ok(ToDto(source));
        });
        app.MapPatch("/api/sources/{id}", (string id, bool enabled) =>
        {
            if (FindSource(settings, id) is not { } source) return Fail(L.I["未找到该下载源"], StatusCodes.Status404NotFound);
            source.Enabled = enabled;
            settings.Save();
            return Results.Ok(ToDto(source));
        });
        app.MapDelete("/api/sources/{id}", (string id) =>
        {
            if (FindSource(settings, id) is not { } source) return Fail(L.I["未找到该下载源"], StatusCodes.Status404NotFound);
            // 内置源只能停用，不能删除。
            if (source.BuiltIn) return Fail(L.I["内置下载源只能停用"]);
            settings.Current.Sources.Remove(source);
            settings.Save();
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/api/sources/{id}/index", async (string id, ForceRequest? request, CancellationToken ct) =>
        {
            if (FindSource(settings, id) is not { } source) return Fail(L.I["未找到该下载源"], StatusCodes.Status404NotFound);
            var index = await services.DownloadModule.Sources.FetchAsync(source, request?.Force ?? false, null, ct);
            var installed = services.Models.Scan().GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Manifest.Version, StringComparer.OrdinalIgnoreCase);
            return Results.Ok(new SourceIndexDto(index.SourceId, index.Root, index.FromCache, Describe(index.Error), index.ResolvedFrom,
                index.Models.Select(m => new RemoteModelDto(m.Id, m.LocalizedName, m.Manifest.Description, m.Manifest.Version,
                    m.SizeBytes, ModelScanner.HumanSize(m.SizeBytes), m.SourceId, installed.ContainsKey(m.Id),
                    installed.GetValueOrDefault(m.Id))).ToList()));
        });

        // ---- 下载 ----
        app.MapGet("/api/downloads", () => downloads.Jobs.ToArray().Select(ToDto));
        app.MapPost("/api/downloads", async (DownloadRequest request, CancellationToken ct) =>
        {
            if (FindSource(settings, request.SourceId) is not { } source) return Fail(L.I["未找到该下载源"], StatusCodes.Status404NotFound);
            var index = await services.DownloadModule.Sources.FetchAsync(source, false, null, ct);
            if (index.Error is not null) return Fail(Describe(index.Error)!);
            var model = index.Models.FirstOrDefault(m => m.Id.Equals(request.ModelId, StringComparison.OrdinalIgnoreCase));
            return model is null ? Fail(L.I["未找到该模型"], StatusCodes.Status404NotFound) : Results.Ok(ToDto(downloads.Enqueue(model)));
        });
        app.MapPost("/api/downloads/{id}/cancel", (string id) => WithJob(downloads, id, downloads.Cancel));
        app.MapPost("/api/downloads/{id}/retry", (string id) => WithJob(downloads, id, downloads.Retry, requeued: true));
        app.MapDelete("/api/downloads/{id}", (string id) => WithJob(downloads, id, downloads.Remove));
        app.MapPost("/api/downloads/clear", () =>
        {
            downloads.ClearFinished();
            return Results.Ok(new { ok = true });
        });

        // ---- 设置 ----
        app.MapGet("/api/settings", () => ToDto(services));
        app.MapPatch("/api/settings", (SettingsPatch patch) =>
        {
            var s = settings.Current;
            if (patch.Language is not null) { s.Language = patch.Language; L.I.SetLanguage(patch.Language); }
            if (patch.Theme is not null) s.Theme = patch.Theme;
            if (patch.AccentColor is not null) s.AccentColor = patch.AccentColor;
            if (patch.RenderFps is { } fps) s.RenderFps = Math.Clamp(fps, 12, 120);
            if (patch.MemoryMb is { } mb) s.MemoryMb = mb;
            if (patch.MemoryAuto is { } auto) s.MemoryAuto = auto;
            if (patch.MemoryMb is not null || patch.MemoryAuto is not null) services.Memory.ApplyAuto(s.MemoryAuto, s.MemoryMb);
            if (patch.AutoUpdateOnStartup is { } au) s.AutoUpdateOnStartup = au;
            if (patch.RequireSignedManifest is { } rs) s.RequireSignedManifest = rs;
            if (patch.UpdateRepository is not null) s.UpdateRepository = patch.UpdateRepository;
            if (patch.UpdateLocalRoot is not null) s.UpdateLocalRoot = patch.UpdateLocalRoot;
            if (patch.ModelRootOverride is not null)
            {
                s.ModelRootOverride = patch.ModelRootOverride;
                services.Paths.ModelRoot = s.ModelRootOverride.Length > 0
                    ? s.ModelRootOverride : new AppPaths(services.Paths.InstallDirectory).ModelRoot;
            }
            settings.Save();
            return ToDto(services);
        });

        // ---- 关于 ----
        app.MapGet("/api/about", async (CancellationToken ct) =>
        {
            var preset = SourcePreset.Detect(settings.Current.UpdateRepository);
            return new AboutDto("GC", LauncherRuntimeInfo.CurrentLauncherVersion, LauncherRuntimeInfo.CurrentRid,
                preset.HomeUrl, await ContributorsAsync(preset, ct), "C#", "Flutter");
        });

        MapAccountRoutes(app, services.Users);

        // ---- 在文件管理器里打开目录 ----
        app.MapPost("/api/open", (PathRequest request) =>
        {
            if (!Directory.Exists(request.Path)) return Results.Json(new LaunchResultDto(false, L.I["目录不存在"]), statusCode: StatusCodes.Status404NotFound);
            var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            Process.Start(new ProcessStartInfo(opener) { ArgumentList = { request.Path }, UseShellExecute = false });
            return Results.Ok(new LaunchResultDto(true, request.Path));
        });

        MapModelWindowRoutes(app, services);
        MapUpdateRoutes(app, services);
        return app;
    }

    /// <summary>POST /api/models/{id}/launch（BackendServer.Launch.cs）。</summary>
    static partial void MapModelWindowRoutes(WebApplication app, AppServices services);

    /// <summary>/api/update/check 与 /api/launcher/redownload（BackendServer.Update.cs）。</summary>
    static partial void MapUpdateRoutes(WebApplication app, AppServices services);

    private static void MapAccountRoutes(WebApplication app, UserService users)
    {
        app.MapGet("/api/auth/captcha", () =>
        {
            var (id, question) = users.IssueCaptcha();
            return new CaptchaDto(id, question);
        });
        app.MapPost("/api/auth/register", (RegisterRequest r) =>
            users.Register(r.Username, r.Password, r.CaptchaId, r.Captcha ?? "", out var error)
                ? Results.Ok(new { ok = true }) : Fail(error));
        app.MapPost("/api/auth/login", (LoginRequest r) =>
        {
            if (!users.Login(r.Username, r.Password, out var error, out var record)) return Fail(error, StatusCodes.Status401Unauthorized);
            // 登录即保存会话：重启后仍是登录状态。
            users.SaveSession(record!.Username, GcUiContract.NewSessionToken());
            return Results.Ok(ToDto(record));
        });
        app.MapPost("/api/auth/logout", () =>
        {
            users.ClearSession();
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/auth/me", () =>
            CurrentUser(users) is { } record ? Results.Ok(ToDto(record)) : Fail(L.I["未登录"], StatusCodes.Status401Unauthorized));
        app.MapPost("/api/auth/sign-in", () =>
        {
            if (CurrentUser(users) is not { } record) return Fail(L.I["未登录"], StatusCodes.Status401Unauthorized);
            return users.UpdateSignIn(record.Username, out var error, out var reward)
                ? Results.Ok(new { reward, account = ToDto(record) }) : Fail(error);
        });
        app.MapPost("/api/auth/theme", (ThemeRequest r) =>
        {
            if (CurrentUser(users) is not { } record) return Fail(L.I["未登录"], StatusCodes.Status401Unauthorized);
            return users.ChangeThemeColor(record.Username, r.Color, out var error, out var refunded)
                ? Results.Ok(new { refunded, account = ToDto(record) }) : Fail(error);
        });
    }

    private static UserRecord? CurrentUser(UserService users)
        => users.RestoredUser is { } name && users.TryGetUser(name, out var record) ? record : null;

    private static object ToDto(UserRecord r) => new
    {
        name = r.Username,
        points = r.Points,
        consecutiveDays = r.ConsecutiveDays,
        themeColor = "#" + (r.ThemeColor ?? UserService.DefaultThemeColor),
        refundSecondsLeft = (int)(UserService.RefundRemaining(r)?.TotalSeconds ?? 0),
    };

    private static IResult Fail(string message, int status = StatusCodes.Status400BadRequest)
        => Results.Json(new { error = message }, statusCode: status);

    private static IResult WithJob(IDownloadCenter downloads, string id, Action<IDownloadJob> action, bool requeued = false)
    {
        IDownloadJob? Find() => downloads.Jobs.ToArray().FirstOrDefault(j => j.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        var job = Find();
        if (job is null) return Fail(L.I["未找到该下载任务"], StatusCodes.Status404NotFound);
        action(job);
        // Retry removes the job and queues a new one for the model: answer with that one.
        return Results.Ok(ToDto(requeued ? Find() ?? job : job));
    }

    private static ModelSource? FindSource(SettingsService settings, string? id)
        => settings.Current.Sources.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>dl.* 错误键换成当前语言的文字，其余原样。</summary>
    private static string? Describe(string? error)
        => error is not null && error.StartsWith("dl.", StringComparison.Ordinal) ? L.I[error] : error;

    /// <summary>源名取地址最后一段，去掉 .git / .zip。</summary>
    private static string DeriveName(string url)
    {
        var trimmed = url.TrimEnd('/', '\\');
        var last = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        var name = last < 0 ? trimmed : trimmed[(last + 1)..];
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return string.IsNullOrWhiteSpace(name) ? url : name;
    }

    private static ModelDto ToDto(ModelPackage p)
    {
        var hasPreview = File.Exists(p.PreviewPath);
        return new ModelDto(p.Id, p.LocalizedName, p.Manifest.Description, p.Manifest.Version, p.Manifest.Author,
            p.SizeBytes, ModelScanner.HumanSize(p.SizeBytes), p.Manifest.Tags, hasPreview,
            hasPreview ? $"/api/models/{Uri.EscapeDataString(p.Id)}/preview" : null, p.Directory, p.DataDirectory);
    }

    private static SourceDto ToDto(ModelSource s)
    {
        var host = Uri.TryCreate(s.Url, UriKind.Absolute, out var uri) && !uri.IsFile ? uri.Host : "local";
        return new SourceDto(s.Id, string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name, s.Url, s.Enabled, s.BuiltIn, host);
    }

    private static JobDto ToDto(IDownloadJob j)
        => new(j.Id, j.Model.Id, j.Name, j.Version, j.State.ToString(), j.Progress, j.StatusText, j.DetailText,
            j.Error, j.IsActive, j.CanRetry, j.IsDone);

    private static SettingsDto ToDto(AppServices services)
    {
        var s = services.Settings.Current;
        var paths = services.Paths;
        return new SettingsDto(s.Language, s.Theme, s.AccentColor, s.RenderFps, s.MemoryMb, s.MemoryAuto,
            s.AutoUpdateOnStartup, s.RequireSignedManifest, s.UpdateRepository, s.UpdateLocalRoot, s.ModelRootOverride,
            services.Memory.BudgetMb, services.Memory.UsageText, paths.ModelRoot, paths.DataRoot, paths.SettingsFile,
            LauncherRuntimeInfo.CurrentLauncherVersion, LauncherRuntimeInfo.CurrentRid,
            s.Sources.Select(ToDto).ToList(), L.Supported.Select(l => new LanguageDto(l.Code, l.Name)).ToList());
    }

    /// <summary>仓库主机的贡献者列表（login、contributions、avatar_url）；连不上时为空。</summary>
    private static async Task<IReadOnlyList<ContributorDto>> ContributorsAsync(SourcePreset preset, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            var json = await Http.GetStringAsync($"{preset.ApiBase}/repos/{preset.Owner}/{preset.Repo}/contributors", cts.Token);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.EnumerateArray().Select(e => new ContributorDto(
                e.GetProperty("login").GetString() ?? "", e.GetProperty("contributions").GetInt32(),
                e.TryGetProperty("avatar_url", out var a) ? a.GetString() ?? "" : "")).ToList();
        }
        catch
        {
            return Array.Empty<ContributorDto>();
        }
    }
}
