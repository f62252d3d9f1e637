/*
 * Runs an online model update: it fetches the remote version manifest, rejects it unless its
 * signature is trusted or unsigned manifests are allowed, then downloads each listed model whose
 * local folder, manifest file or recorded version differs. Each model goes into a cache staging
 * directory with up to six concurrent downloads. The staged files are hashed and checked against
 * the manifest's digests, then moved over the live model folder, with the old folder kept as a
 * backup until the move succeeds. The installed version is saved to settings after each successful
 * model, so one failing model leaves earlier ones recorded and the run reports Partial.
 */
using GC.Models;

namespace GC.Services;

/// <summary>在线更新总控：探测源 → 验签 → 比对 → 并发拉取 → 摘要 → 临时目录 → 原子替换。</summary>
public sealed class UpdateService : IUpdateService
{
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    /// <summary>
    /// Mutable because UseRemote can swap the source; RunAsync and InstallModelAsync read this
    /// field at each call, so a swap affects the next run.
    /// </summary>
    private IModelRemote _remote;

    public UpdateService(AppPaths paths, SettingsService settings, IModelRemote remote)
    {
        _paths = paths; _settings = settings; _remote = remote;
    }

    public IModelRemote Remote => _remote;
    public void UseRemote(IModelRemote remote) => _remote = remote;

    /// <summary>本地覆盖目录优先，其次探测源。</summary>
    public static IModelRemote CreateRemote(AppSettings settings)
    {
        // A configured local root wins only if the directory exists; a missing path falls through
        // to the repository-based source.
        if (!string.IsNullOrWhiteSpace(settings.UpdateLocalRoot) && Directory.Exists(settings.UpdateLocalRoot))
            return new DirectoryRemote(settings.UpdateLocalRoot);
        return SourceSelector.CreateRemote(SourcePreset.Detect(settings.UpdateRepository));
    }

    /// <summary>异步选择：本地覆盖目录优先，否则走测速。</summary>
    public static async Task<IModelRemote> CreateRemoteAsync(AppSettings settings, SourceSelector selector, bool forceProbe = false, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(settings.UpdateLocalRoot) && Directory.Exists(settings.UpdateLocalRoot))
            return new DirectoryRemote(settings.UpdateLocalRoot);
        // Unlike CreateRemote, the route comes from the selector's speed probe rather than from
        // the repository setting alone.
        var route = await selector.PickFastestAsync(forceProbe, ct);
        return SourceSelector.CreateRemote(route);
    }

    public async Task<UpdateResult> RunAsync(bool force, IProgress<UpdateProgress>? progress, CancellationToken ct = default)
    {
        // Under development paths, model replacement is skipped and unsigned manifests are
        // allowed, unless EMS_DEV_UPDATE is "1".
        var devMode = _paths.IsDevelopment && Environment.GetEnvironmentVariable("EMS_DEV_UPDATE") != "1";
        // The force flag bypasses the startup setting; a disabled run returns before any network
        // access.
        if (!force && !_settings.Current.AutoUpdateOnStartup)
            return new UpdateResult { Outcome = UpdateOutcome.Disabled, Message = L.I["update.disabled"] };

        progress?.Report(new UpdateProgress { Value = 0.02, Message = L.I["update.checking"], Detail = _remote.DisplayName });

        RepoVersion? remote;
        // Cancellation propagates to the caller; any other fetch failure becomes an Unavailable
        // result carrying the exception message instead of throwing.
        try { remote = await _remote.GetVersionAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new UpdateResult { Outcome = UpdateOutcome.Unavailable, Message = L.I["update.offline"], Error = ex.Message }; }

        if (remote == null)
            return new UpdateResult { Outcome = UpdateOutcome.Unavailable, Message = L.I["update.noManifest"] };

        // ── 清单验签：未验签 / 验签失败 默认拒绝（可被 RequireSignedManifest=false 或环境变量放宽）
        var allowUnsigned = devMode || !_settings.Current.RequireSignedManifest ||
                            Environment.GetEnvironmentVariable("GC_ALLOW_UNSIGNED_MANIFEST") == "1";
        // An untrusted manifest is either unsigned or has an invalid signature; both are refused
        // unless allowUnsigned is set.
        if (!remote.IsTrusted)
        {
            var why = remote.SignatureTrust == "Invalid" ? "清单签名无效（内容可能被篡改）" : "清单未签名";
            if (!allowUnsigned)
            {
                Console.Error.WriteLine($"[update] {why}，已拒绝本次更新");
                return new UpdateResult
                {
                    Outcome = UpdateOutcome.Unavailable,
                    Message = $"{why}，已拒绝更新",
                    Error = remote.SignatureError
                };
            }
            Console.Error.WriteLine($"[update] {why}，当前为开发/放宽模式，继续");
        }
        else
        {
            Console.WriteLine($"[update] 清单验签通过（{remote.SignatureKeyId}）");
        }

        // The check time is stored only once a manifest has passed the trust gate, so unreachable
        // or rejected runs leave it unchanged.
        _settings.Current.LastUpdateCheck = DateTime.UtcNow.ToString("O");
        _settings.Save();

        string? launcherMessage = null;

        // ── 模型
        var needed = devMode ? new List<RepoModel>() : remote.Models.Where(NeedsModel).ToList();
        var updated = new List<string>();
        var errors = new List<string>();
        for (int i = 0; i < needed.Count; i++)
        {
            var m = needed[i];
            // Models share the 0.05–0.77 range evenly; for example, with 3 models the second one
            // starts at 0.05 + 0.72 × 1/3 = 0.29.
            progress?.Report(new UpdateProgress { Value = 0.05 + 0.72 * i / Math.Max(1, needed.Count), Message = L.I.F("update.downloadingModel", m.Id), Detail = m.Version });
            try
            {
                await InstallModelAsync(m, progress, i, needed.Count, ct);
                // The version is saved right after each install, so a later failure or
                // cancellation does not lose the record.
                _settings.Current.InstalledModelVersions[m.Id] = m.Version;
                _settings.Save();
                updated.Add(m.Id);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Errors for a single model are collected and the loop moves on; only cancellation
                // stops the whole run.
                errors.Add($"{m.Id}: {ex.Message}");
                Console.Error.WriteLine($"模型更新失败 {m.Id}: {ex.Message}");
            }
        }

        progress?.Report(new UpdateProgress { Value = 1, Message = L.I["update.done"] });
        // Any error makes the outcome Partial even if other models were updated; otherwise it is
        // Applied when something changed, else NoChange.
        var outcome = errors.Count > 0 ? UpdateOutcome.Partial : updated.Count > 0 || launcherMessage != null ? UpdateOutcome.Applied : UpdateOutcome.NoChange;
        var msg = updated.Count > 0 ? L.I.F("update.applied", updated.Count) : launcherMessage != null ? L.I["update.modelsLatest"] : devMode ? "开发态：已检查启动器，模型替换已跳过（保护仓库源码）" : L.I["update.noChange"];
        if (errors.Count > 0) msg += L.I.F("update.partial", errors.Count);
        return new UpdateResult { Outcome = outcome, Message = msg, UpdatedModels = updated.Count, ModelNames = updated, LauncherMessage = launcherMessage, Error = errors.Count > 0 ? string.Join("; ", errors) : null };
    }

    private bool NeedsModel(RepoModel m)
    {
        // Entries without an Id or Version are ignored rather than treated as needing install.
        if (string.IsNullOrWhiteSpace(m.Id) || string.IsNullOrWhiteSpace(m.Version)) return false;
        var localModel = Path.Combine(_paths.ModelRoot, m.Id);
        if (!Directory.Exists(localModel)) return true;
        if (!File.Exists(Path.Combine(localModel, m.Id + ".json"))) return true;
        // The comparison is a case-insensitive string match, not VersionUtil, so any different
        // version triggers a reinstall; for example, a recorded "1.3" against a manifest "1.2"
        // still installs.
        return !_settings.Current.InstalledModelVersions.TryGetValue(m.Id, out var have) || !string.Equals(have, m.Version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>只接受 <c>&lt;id&gt;.json</c> 与 <c>&lt;id&gt;.model/</c> 下的文件，拒绝 .. 与绝对路径。</summary>
    private static bool IsPayload(string id, string relative)
    {
        // Backslashes are normalized so Windows-style relative paths get the same checks; any path
        // containing "..", even inside a name, is rejected.
        var rel = relative.Replace('\\', '/');
        if (rel.StartsWith('/') || rel.Contains("..", StringComparison.Ordinal)) return false;
        return rel.Equals(id + ".json", StringComparison.OrdinalIgnoreCase) || rel.StartsWith(id + ".model/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>下载到临时目录 → 本地摘要核对 → 暂存旧目录 → 原子移动 → 写入完整性记录。任何一步失败都会丢弃临时目录。</summary>
    private async Task InstallModelAsync(RepoModel model, IProgress<UpdateProgress>? progress, int index, int count, CancellationToken ct)
    {
        // When the manifest gives no Dir, the tree is listed under "model/<id>".
        var entries = await _remote.ListTreeAsync(string.IsNullOrWhiteSpace(model.Dir) ? "model/" + model.Id : model.Dir, ct);
        var files = entries.Where(e => !e.IsDirectory && IsPayload(model.Id, e.RelativePath)).ToList();
        if (!files.Any(e => e.RelativePath.Equals(model.Id + ".json", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"远端缺少模型清单 {model.Id}.json");
        if (!files.Any(e => e.RelativePath.StartsWith(model.Id + ".model/", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"远端缺少模型数据 {model.Id}.model/");

        // Any leftover staging folder from an earlier attempt at this version is deleted first, so
        // stale files cannot mix into the hash.
        var staging = Path.Combine(_paths.CacheRoot, "models", model.Id + "-" + Safe(model.Version));
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            // Each file counts as at least one byte, so the total is never zero even for empty
            // files.
            var total = files.Sum(f => Math.Max(1L, f.Size));
            var done = 0L;
            // The trailing separator stops the prefix check from accepting a sibling folder such
            // as "<staging>2".
            var stagingFull = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var gate = new SemaphoreSlim(6);   // 并发条目数
            try
            {
                await Task.WhenAll(files.Select(async entry =>
                {
                    // The wait sits outside the try, so a cancelled wait does not release a slot
                    // it never took.
                    await gate.WaitAsync(ct);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        var bytes = await _remote.DownloadAsync(entry, ct);
                        var dest = Path.GetFullPath(Path.Combine(staging, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                        // This is a second guard after IsPayload: the resolved full path must stay
                        // under the staging folder.
                        if (!dest.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("非法的模型文件路径: " + entry.RelativePath);
                        var dir = Path.GetDirectoryName(dest); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        await File.WriteAllBytesAsync(dest, bytes, ct);
                        // Interlocked is needed because up to six downloads update the shared byte
                        // count at once; for example, index 0 of 2 models with half the bytes done
                        // reports 0.05 + 0.72 × 0.5 / 2 = 0.23.
                        var got = Interlocked.Add(ref done, bytes.Length);
                        progress?.Report(new UpdateProgress { Value = 0.05 + 0.72 * (index + Math.Min(1, (double)got / Math.Max(1, total))) / Math.Max(1, count), Message = L.I.F("update.downloadingModel", model.Id), Detail = entry.RelativePath });
                    }
                    finally { gate.Release(); }
                }));

                // 暂存目录的完整性核对（未通过就不动正式目录）
                var (mHash, fHash, tree) = ModelIntegrity.Compute(staging, model.Id);
                // A digest is checked only when the manifest supplies one; if it is blank, that
                // check is skipped.
                if (!string.IsNullOrWhiteSpace(model.ManifestSha256) && !string.Equals(mHash, model.ManifestSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"模型清单哈希不符（期望 {Short(model.ManifestSha256)}，实际 {Short(mHash)}）");
                if (!string.IsNullOrWhiteSpace(model.FilesSha256) && !string.Equals(fHash, model.FilesSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"模型文件哈希不符（期望 {Short(model.FilesSha256)}，实际 {Short(fHash)}），已丢弃");

                Directory.CreateDirectory(_paths.ModelRoot);
                var target = Path.Combine(_paths.ModelRoot, model.Id);
                // This runs before any move, so a folder holding src/ is never touched.
                if (Directory.Exists(Path.Combine(target, "src"))) throw new InvalidOperationException("目标目录含模型源码 src/，拒绝覆盖: " + target);
                var backup = target + ".old";
                if (Directory.Exists(backup)) Directory.Delete(backup, true);
                // The live folder is renamed to .old, then staging is moved in; if that move fails
                // and no target exists, the backup is moved back before rethrowing.
                if (Directory.Exists(target)) Directory.Move(target, backup);
                try { Directory.Move(staging, target); }
                catch { if (Directory.Exists(backup) && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
                // A failed backup delete is ignored; the new install stays in place.
                if (Directory.Exists(backup)) { try { Directory.Delete(backup, true); } catch { } }
                // A failure to write the integrity record is only logged, and the model still
                // counts as installed.
                try { ModelIntegrity.Write(target, model.Id, new ModelIntegrityFile { Id = model.Id, Version = model.Version, ManifestSha256 = mHash, FilesSha256 = fHash, Files = tree, InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), Source = _remote.DisplayName }); }
                catch (Exception ex) { Console.Error.WriteLine("写入完整性记录失败 " + model.Id + ": " + ex.Message); }
            }
            finally { gate.Dispose(); }
        }
        catch { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { } throw; }
    }

    private static string Safe(string value)
    {
        // Invalid file-name characters, slashes and spaces become '-', so "1.2 beta" gives
        // "1.2-beta".
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '-');
        return value.Replace('/', '-').Replace(' ', '-');
    }

    /// <summary>
    /// Only the first eight characters of a hash are shown in error messages.
    /// </summary>
    private static string Short(string hash) => string.IsNullOrEmpty(hash) ? "(空)" : hash[..Math.Min(8, hash.Length)];
}
