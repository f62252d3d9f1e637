using GC.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GC.UI.Server;

public static partial class BackendServer
{
    /// <summary>
    /// 检查更新与启动器自修复。自修复：下载清单点名的发布包并校验 sha256 → 暂存到 .GC/update →
    /// 交给 GC-SAVEDOG → 本进程退出，让它替换安装目录（它在等本进程的 PID 退出）。
    /// </summary>
    static partial void MapUpdateRoutes(WebApplication app, AppServices services)
    {
        var module = services.DownloadModule;
        var job = new RedownloadJob();

        app.MapPost("/api/update/check", async (ForceRequest? request, CancellationToken ct) =>
        {
            var force = request?.Force ?? false;
            // 本地更新仓库（UpdateLocalRoot）优先，否则测速选最快的预设。
            var remote = await UpdateService.CreateRemoteAsync(services.Settings.Current, (SourceSelector)module.Selector, force, ct);
            module.Updates.UseRemote(remote);
            var latest = await module.LauncherUpdates.CheckAsync(remote, ct);
            var result = await module.Updates.RunAsync(force, null, ct);
            var latency = module.Selector.LastLatency
                .Select(p => new LatencyDto(p.Key, SourcePreset.Find(p.Key)?.Name ?? p.Key, p.Value)).ToList();
            return Results.Ok(new UpdateCheckDto(result.Outcome.ToString(), result.Message, result.UpdatedModels, result.ModelNames,
                result.LauncherMessage ?? (latest is null ? null : L.I.F("发现新版启动器 v{0}", latest)), result.Error, latest,
                SourcePreset.Find(remote.SourceId)?.Name ?? remote.DisplayName, latency));
        });

        app.MapGet("/api/launcher/redownload", () => Results.Ok(job.Snapshot()));
        app.MapPost("/api/launcher/redownload", () =>
        {
            // 同一时间只跑一个；已在跑时回当前状态。
            if (!job.TryStart()) return Results.Ok(job.Snapshot());
            _ = Task.Run(async () =>
            {
                var result = await module.LauncherUpdates.DownloadAsync(services.Paths, module.Updates.Remote, job);
                if (result.State == UpdateRunState.Failed) { job.Finish("failed", result.Version, result.Message); return; }
                if (!module.LauncherUpdates.ScheduleApply(services.Paths, result.PackageName ?? ""))
                {
                    job.Finish("failed", result.Version, L.I["无法安排更新，请检查安装目录是否可写"]);
                    return;
                }
                job.Finish("restarting", result.Version, L.I.F("v{0} 已交给 GC-SAVEDOG，启动器即将退出并重启", result.Version ?? ""));
                // 留一点时间让前端取到最终状态，然后退出，GC-SAVEDOG 才能替换本程序。
                await Task.Delay(1500);
                Environment.Exit(0);
            });
            return Results.Accepted("/api/launcher/redownload", job.Snapshot());
        });
    }

    /// <summary>自修复任务的状态：idle / running / failed / restarting，以及到目前为止的进度步骤。</summary>
    private sealed class RedownloadJob : IProgress<UpdateProgressInfo>
    {
        private readonly List<string> _steps = new();
        private string _state = "idle", _version = "", _message = "";

        public bool TryStart()
        {
            lock (_steps)
            {
                if (_state is "running" or "restarting") return false;
                (_state, _version, _message) = ("running", "", "");
                _steps.Clear();
                return true;
            }
        }

        public void Report(UpdateProgressInfo value)
        {
            lock (_steps) { _steps.Add(value.Stage); _message = value.Stage; }
        }

        public void Finish(string state, string? version, string message)
        {
            lock (_steps) { (_state, _version, _message) = (state, version ?? "", message); _steps.Add(message); }
        }

        public LauncherRedownloadDto Snapshot()
        {
            lock (_steps) return new LauncherRedownloadDto(_state, _version, _message, _steps.ToArray());
        }
    }
}
