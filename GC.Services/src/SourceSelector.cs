/*
 * Picks the fastest reachable update source among SourcePreset.All and remembers the choice.
 * PickFastestAsync probes all presets in parallel, timing each probe, and records the latencies in
 * LastLatency. It chooses the available preset with the lowest time, or the first preset when none
 * answered. A successful choice is cached for three minutes behind a lock, while a fallback is
 * stored with a timestamp that makes the next call probe again. CreateRemote maps a preset's Kind
 * to the client that reads its model list.
 */
using System.Net.Http.Headers;

namespace GC.Services;

/// <summary>启动测速选源：并发探测所有候选源，挑 RTT 最低可用者，缓存 3 分钟避免频繁探测。</summary>
public sealed class SourceSelector : ISourceSelector
{
    private static readonly HttpClient Http = SharedHttpClientFactory.GetDefault();
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// _lock guards _cached and _cachedAt. Probing runs outside the lock, so two callers can probe
    /// at the same time, and whichever stores its result last wins.
    /// </summary>
    private readonly object _lock = new();
    private SourcePreset? _cached;
    private DateTime _cachedAt = DateTime.MinValue;
    private readonly TimeSpan _ttl = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Replaced as a whole after each probe round. Keys are preset ids and values are elapsed
    /// milliseconds, and failed probes are included.
    /// </summary>
    public IReadOnlyDictionary<string, long> LastLatency { get; private set; } = new Dictionary<string, long>();

    public SourcePreset? Current
    {
        get
        {
            lock (_lock)
            {
                return _cached;
            }
        }
    }

    /// <summary>
    /// force skips the cache check. The token reaches each probe, but a canceled probe counts as
    /// unavailable rather than throwing.
    /// </summary>
    public async Task<SourcePreset> PickFastestAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (!force && _cached != null && (DateTime.UtcNow - _cachedAt) < _ttl)
            {
                return _cached;
            }
        }

        var probes = await Task.WhenAll(SourcePreset.All.Select(async p =>
        {
            // The stopwatch covers the whole probe, so for raw presets it includes a first path
            // that failed before the second one answered.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ok = await ProbeAsync(p, ct).ConfigureAwait(false);
            sw.Stop();
            return (Preset: p, Available: ok, LatencyMs: sw.ElapsedMilliseconds);
        })).ConfigureAwait(false);

        LastLatency = probes.ToDictionary(r => r.Preset.Id, r => r.LatencyMs);

        var candidates = probes
            .Where(r => r.Available)
            .OrderBy(r => r.LatencyMs)
            .ToList();
        // When SourcePreset.All is empty, Xhmcl is used.
        var fallback = SourcePreset.All.Length > 0 ? SourcePreset.All[0] : SourcePreset.Xhmcl;
        var chosen = candidates.Count > 0 ? candidates[0].Preset : fallback;
        if (candidates.Count == 0)
        {
            GcLog.Warn("所有源探测失败，退回主源 " + chosen.Name,
                "All probes failed, fallback to " + chosen.Name);
        }

        lock (_lock)
        {
            _cached = chosen;
            // A fallback gets DateTime.MinValue, so the TTL check fails on the next call and
            // probing repeats; a successful choice is reused for 3 minutes from when it was
            // stored.
            _cachedAt = candidates.Count > 0 ? DateTime.UtcNow : DateTime.MinValue;
        }
        GcLog.Info(
            $"测速结果：{string.Join("  ", probes.Select(r => $"{r.Preset.Name}={r.LatencyMs}ms{(r.Available ? "" : "(不可用)")}"))}  → 选择 {chosen.Name}",
            $"Probe results: {string.Join(", ", probes.Select(r => $"{r.Preset.Name}={r.LatencyMs}ms{(r.Available ? "" : "(unavailable)")}"))}  -> chosen: {chosen.Name}");
        return chosen;
    }

    /// <summary>
    /// A preset counts as available when it returns a body starting with '{' within 2 seconds.
    /// Every error, including the timeout and cancellation of the caller's token, returns false.
    /// </summary>
    private static async Task<bool> ProbeAsync(SourcePreset preset, CancellationToken ct)
    {
        // GitCode：用 contents API + ref=<branch>，返回该分支最新一条 commit 的 version.json
        if (preset.Kind == "gitcode")
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(ProbeTimeout);
                var apiUrl = $"{preset.ApiBase}/repos/{preset.Owner}/{preset.Repo}/contents/version.json?ref={preset.Branch}";
                using var req = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                req.Headers.Accept.ParseAdd("application/json");
                using var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    return false;
                }
                var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // Only the first non-space character is checked; the JSON is not parsed.
                return body.TrimStart().StartsWith('{');
            }
            catch
            {
                return false;
            }
        }

        // RawContent 形源：依次尝试 version.json、model/version.json
        var candidatePaths = new[] { preset.RawUrl("version.json"), preset.RawUrl("model/version.json") };
        // Each path gets its own 2-second timeout, so a raw preset can take up to about 4 seconds.
        foreach (var url in candidatePaths)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(ProbeTimeout);
                var text = await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false);
                if (text.TrimStart().StartsWith('{'))
                {
                    return true;
                }
            }
            catch
            {
                // 单个候选失败时继续尝试其他路径
            }
        }
        return false;
    }

    /// <summary>根据预设构造匹配的模型列表客户端。</summary>
    public static IModelRemote CreateRemote(SourcePreset preset)
    {
        // An unknown Kind throws InvalidOperationException; for gitcode, the preset's HomeUrl is
        // passed as the repository.
        return preset.Kind switch
        {
            "gitea" => new GiteaRemote(preset),
            "github" => new GiteaRemote(preset),  // GitHub API 与 Gitea API 在 contents/releases 接口上兼容格式
            "gitcode" => new GitCodeRemote(repository: preset.HomeUrl),
            _ => throw new InvalidOperationException($"未知的源类型: {preset.Kind}"),
        };
    }
}
