/*
 * Tests update checking and launcher re-download against a local directory repository built under
 * a temporary root. BuildRepo lays out model alpha and a launcher zip for the current RID, and
 * WriteManifest writes version.json signed with a key that the module initializer adds to
 * GC_TRUSTED_KEYS. The constructor creates the install paths, an executable GC-SAVEDOG file, and
 * settings whose UpdateLocalRoot points at the repository. Tests then drive the backend's check
 * route, UpdateService, LauncherUpdater, ResumableDownloader, ModelSourceClient and GiteaRemote.
 * Serve supplies a local HttpListener for the HTTP-level cases.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GC.Download;
using GC.Services;
using GC.UI.Server;
using Xunit;

namespace GC.Tests;

/// <summary>Update check and launcher re-download on a local update repository built and signed here.</summary>
public sealed class UpdateTests : IDisposable
{
    private const string KeyId = "update-test";
    /// <summary>
    /// This one static key both signs version.json and is exported by TrustTestKey, so signatures
    /// made with it verify.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The keyring reads GC_TRUSTED_KEYS once per process: name the test key before anything uses it.</summary>
    [ModuleInitializer]
    internal static void TrustTestKey()
    {
        // The test key is appended with ";" to any existing value rather than replacing it.
        var current = Environment.GetEnvironmentVariable("GC_TRUSTED_KEYS");
        var mine = KeyId + ":" + ManifestSignature.ExportPublicKeyBase64(Key);
        Environment.SetEnvironmentVariable("GC_TRUSTED_KEYS", string.IsNullOrEmpty(current) ? mine : current + ";" + mine);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("gc-update-").FullName;
    private string Repo => Path.Combine(_root, "repo");
    private string Inst => Path.Combine(_root, "inst");
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;

    public UpdateTests()
    {
        _paths = new AppPaths(Inst);
        _paths.EnsureCreated();
        // GC-SAVEDOG beside the launcher: the re-download stages zip + request for it (no script fallback).
        File.WriteAllText(Path.Combine(Inst, SavedogFiles.ExecutableName), "#!/bin/sh\n");
        // The file holds only a shebang line; it is marked executable off Windows.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(Inst, SavedogFiles.ExecutableName), (UnixFileMode)Convert.ToInt32("755", 8));
        // Settings are written before SettingsService is constructed, so the service reads
        // UpdateLocalRoot from disk.
        Json.Write(_paths.SettingsFile, new AppSettings { UpdateLocalRoot = Repo });
        _settings = new SettingsService(_paths);
        BuildRepo();
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Check_route_installs_the_model_with_its_record_reports_the_launcher_then_has_nothing_to_do()
    {
        DownloadModuleHost.Factory ??= new DownloadModuleFactory();
        // A token is created only if none exists in the process; the same value is then sent in
        // every request header.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GC_UI_TOKEN")))
            Environment.SetEnvironmentVariable("GC_UI_TOKEN", GcUiContract.NewSessionToken());
        var token = Environment.GetEnvironmentVariable("GC_UI_TOKEN")!;
        var port = LauncherTests.FreePort();
        // The server starts with no arguments on a port from LauncherTests.FreePort.
        await using var app = BackendServer.Start([], port, _paths);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        http.DefaultRequestHeaders.Add(GcUiContract.TokenHeader, token);

        async Task<JsonElement> Check()
        {
            // Both checks send force true; the second differs only in that alpha is already
            // installed.
            var response = await http.PostAsync("/api/update/check", new StringContent("{\"force\":true}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        var first = await Check();
        Assert.Equal("Applied", first.GetProperty("outcome").GetString());
        Assert.Equal("alpha", first.GetProperty("modelNames")[0].GetString());
        Assert.Equal("9.9.0", first.GetProperty("launcherLatest").GetString());
        Assert.Equal(Path.GetFullPath(Repo), first.GetProperty("sourceName").GetString());
        // The installed alpha carries an integrity record of version 1.0.0 that VerifyForLoad
        // accepts.
        var record = ModelIntegrity.Read(Path.Combine(_paths.ModelRoot, "alpha"), "alpha");
        Assert.Equal("1.0.0", record!.Version);
        Assert.True(ModelIntegrity.VerifyForLoad(Path.Combine(_paths.ModelRoot, "alpha"), "alpha").Ok);

        var second = await Check();
        Assert.Equal("NoChange", second.GetProperty("outcome").GetString());
        Assert.Equal(0, second.GetProperty("updatedModels").GetInt32());
    }

    [Fact]
    public async Task A_model_whose_files_do_not_match_the_manifest_hash_is_not_installed()
    {
        // Changing data.txt after WriteManifest leaves the manifest's filesSha256 stale. Expected:
        // outcome Partial, an error naming alpha, and no model folder.
        File.AppendAllText(Path.Combine(Repo, "model", "alpha", "alpha.model", "data.txt"), "changed");

        var result = await Updates().RunAsync(true, null);

        Assert.Equal(UpdateOutcome.Partial, result.Outcome);
        Assert.Contains("alpha", result.Error);
        Assert.False(Directory.Exists(Path.Combine(_paths.ModelRoot, "alpha")));
    }

    [Fact]
    public async Task An_unsigned_manifest_is_refused_unless_signatures_are_not_required()
    {
        // Unsigned is expected to give Unavailable. Updates() reuses _settings, so turning off
        // RequireSignedManifest affects the next run, which is expected to apply.
        WriteManifest(sign: false);

        var refused = await Updates().RunAsync(true, null);
        Assert.Equal(UpdateOutcome.Unavailable, refused.Outcome);
        Assert.False(Directory.Exists(Path.Combine(_paths.ModelRoot, "alpha")));

        _settings.Current.RequireSignedManifest = false;
        Assert.Equal(UpdateOutcome.Applied, (await Updates().RunAsync(true, null)).Outcome);
    }

    [Fact]
    public async Task Redownload_stages_package_manifest_and_request_and_rejects_a_wrong_sha256()
    {
        // A successful download stages a zip identical to the repository's, an exact copy of
        // version.json, and a request whose hash matches the zip and which requires a signature.
        var result = await LauncherUpdater.DownloadAsync(_paths, new DirectoryRemote(Repo));

        Assert.Equal(UpdateRunState.Ready, result.State);
        Assert.Equal("9.9.0", result.Version);
        var zip = Path.Combine(_paths.UpdateRoot, "package.zip");
        Assert.Equal(ContentHash.Sha256File(Path.Combine(Repo, "dist", ZipName)), ContentHash.Sha256File(zip));
        Assert.Equal(File.ReadAllText(Path.Combine(Repo, "version.json")), File.ReadAllText(Path.Combine(_paths.UpdateRoot, "version.json")));
        var request = Json.Read<SavedogRequest>(Path.Combine(_paths.UpdateRoot, SavedogFiles.ApplyRequest))!;
        Assert.Equal("9.9.0", request.Version);
        Assert.Equal(ContentHash.Sha256File(zip), request.PackageSha256);
        Assert.True(request.RequireSignature);

        // Removing the staged zip first means the final File.Exists only sees what the failing
        // download left.
        File.Delete(zip);
        // A manifest sha of 64 zeros is expected to fail with a message naming sha256 and to leave
        // no zip behind.
        WriteManifest(sha: new string('0', 64));
        var wrong = await LauncherUpdater.DownloadAsync(_paths, new DirectoryRemote(Repo));
        Assert.Equal(UpdateRunState.Failed, wrong.State);
        Assert.Contains("sha256", wrong.Message);
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public void A_staged_request_is_not_handed_over_when_it_is_the_running_version_or_GC_SAVEDOG_refused_it()
    {
        // GC-SAVEDOG starts the new launcher before it removes the request; that launcher must start normally.
        var request = Path.Combine(_paths.UpdateRoot, SavedogFiles.ApplyRequest);
        File.WriteAllText(Path.Combine(_paths.UpdateRoot, "package.zip"), "zip");
        // A request for the running version is not handed over and is kept.
        Json.Write(request, new SavedogRequest { Version = LauncherUpdater.RunningVersion });
        Assert.False(LauncherUpdater.TryApplyPending(_paths));
        Assert.True(File.Exists(request));

        // A refused request stays behind; handing it over again would keep the launcher from ever starting.
        Json.Write(request, new SavedogRequest { Version = "9.9.0", CreatedAt = "2026-01-01T00:00:00Z" });
        // The state's At is later than the request's CreatedAt and its status is refused, so the
        // request is not handed over and is deleted.
        Json.Write(Path.Combine(_paths.UpdateRoot, SavedogFiles.State), new SavedogState { Status = "refused", At = "2026-01-01T00:00:05Z" });
        Assert.False(LauncherUpdater.TryApplyPending(_paths));
        Assert.False(File.Exists(request));
    }

    [Fact]
    public async Task A_resume_answered_from_another_offset_downloads_the_file_anew()
    {
        // The part file holds "0123" (4 bytes). Asked to resume, the server sends "23456789" as
        // 206, and appending would give "012323456789". The expected "0123456789" comes only from
        // a fresh request without Range, answered 200 with all 10 bytes.
        var body = Encoding.ASCII.GetBytes("0123456789");
        using var server = Serve(out var url, async c =>
        {
            // Asked for bytes 4-, the server sends them from 2 on: not what the file on disk continues with.
            var from = c.Request.Headers["Range"] is null ? 0 : 2;
            c.Response.StatusCode = from == 0 ? 200 : 206;
            if (from > 0) c.Response.AddHeader("Content-Range", $"bytes {from}-9/10");
            await c.Response.OutputStream.WriteAsync(body.AsMemory(from));
            c.Response.Close();
        });
        var part = Path.Combine(_root, "file.part");
        File.WriteAllText(part, "0123");

        using var http = new HttpClient();
        await ResumableDownloader.DownloadAsync(http, url + "file.zip", part, null, default);

        Assert.Equal("0123456789", File.ReadAllText(part));
    }

    [Fact]
    public async Task Canceling_a_source_fetch_in_its_git_fallback_reports_canceled()
    {
        // gitAsked completes on the first non-archive request; that response is never closed, so
        // the fetch hangs until canceled.
        var gitAsked = new TaskCompletionSource();
        using var server = Serve(out var url, c =>
        {
            // No archive zip: the fetch falls back to git, whose request is left unanswered.
            if (c.Request.Url!.AbsolutePath.Contains("/archive/")) { c.Response.StatusCode = 404; c.Response.Close(); }
            else gitAsked.TrySetResult();
            return Task.CompletedTask;
        });
        using var cts = new CancellationTokenSource();
        // The fetch is started without being awaited; cancellation fires only after the git
        // request has arrived, within 30 s.
        var fetch = new ModelSourceClient(_paths).FetchAsync(new GC.Models.ModelSource { Id = "loop", Url = url + "owner/repo" }, true, null, cts.Token);
        await gitAsked.Task.WaitAsync(TimeSpan.FromSeconds(30));
        cts.Cancel();

        Assert.Equal("dl.error.canceled", (await fetch).Error);
    }

    [Fact]
    public async Task Gitea_remote_tells_a_darwin_package_from_windows_and_fails_a_tree_with_a_failed_listing()
    {
        using var server = Serve(out var url, async c =>
        {
            var path = c.Request.Url!.AbsolutePath;
            // /releases lists one win-x64 and one darwin-x64 asset; the alpha listing names a dir
            // alpha.model, and that dir's own listing falls to the null branch and gets 500.
            var json = path.EndsWith("/releases")
                ? """[{"tag_name":"v1.0.0","assets":[{"name":"GC-1.0.0-win-x64.zip","browser_download_url":"http://127.0.0.1/w"},{"name":"GC-1.0.0-darwin-x64.zip","browser_download_url":"http://127.0.0.1/d"}]}]"""
                : path.EndsWith("/contents/model/alpha")
                    ? """[{"type":"file","name":"alpha.json","path":"model/alpha/alpha.json"},{"type":"dir","name":"alpha.model"}]"""
                    : null;
            c.Response.StatusCode = json is null ? 500 : 200;
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json ?? ""));
            c.Response.Close();
        });
        var remote = new GiteaRemote(new SourcePreset { Id = "loop", Name = "Loop", Kind = "gitea", ApiBase = url + "api/v1" });

        var packages = (await remote.GetVersionAsync(default))!.Launcher.Packages;
        Assert.Equal("GC-1.0.0-win-x64.zip", packages["win-x64"].AssetName);
        // The darwin asset is expected under the osx-x64 key.
        Assert.Equal("GC-1.0.0-darwin-x64.zip", packages["osx-x64"].AssetName);
        // alpha.model cannot be listed: the tree is not returned as if it held alpha.json alone.
        await Assert.ThrowsAsync<HttpRequestException>(() => remote.ListTreeAsync("model/alpha", default));
    }

    /// <summary>An HttpListener on 127.0.0.1 that hands each request to <paramref name="handle"/>.</summary>
    private static HttpListener Serve(out string url, Func<HttpListenerContext, Task> handle)
    {
        // HttpListener prefixes must end with "/", which also lets tests append paths directly.
        url = $"http://127.0.0.1:{LauncherTests.FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The loop accepts requests until the listener stops. Each request is handled on its own
        // task, so an unanswered one does not block the next; exceptions, including those on stop,
        // are swallowed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
                try { var context = await listener.GetContextAsync(); _ = Task.Run(() => handle(context)); }
                catch { }
        });
        return listener;
    }

    /// <summary>
    /// Every call builds a new UpdateService over the same paths and settings.
    /// </summary>
    private UpdateService Updates() => new(_paths, _settings, new DirectoryRemote(Repo));

    /// <summary>
    /// The zip name comes from LauncherArtifacts for 9.9.0 and the current RID, so the package
    /// lookup finds an entry for this platform.
    /// </summary>
    private static string ZipName => LauncherArtifacts.PackageFileName("9.9.0", LauncherUpdater.CurrentRid);

    /// <summary>version.json (launcher 9.9.0 + model alpha), model/alpha/{alpha.json, alpha.model/}, dist/&lt;launcher zip&gt;.</summary>
    private void BuildRepo()
    {
        var model = Path.Combine(Repo, "model", "alpha");
        Directory.CreateDirectory(Path.Combine(model, "alpha.model"));
        File.WriteAllText(Path.Combine(model, "alpha.json"), "{\"id\":\"alpha\",\"version\":\"1.0.0\"}");
        File.WriteAllText(Path.Combine(model, "alpha.model", "data.txt"), "alpha data");
        Directory.CreateDirectory(Path.Combine(Repo, "dist"));
        using (var archive = ZipFile.Open(Path.Combine(Repo, "dist", ZipName), ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("GC").Open()))
            w.Write("new launcher");
        WriteManifest();
    }

    private void WriteManifest(bool sign = true, string? sha = null)
    {
        var zip = Path.Combine(Repo, "dist", ZipName);
        // The manifest and file hashes are taken from the repository's alpha folder at the moment
        // of writing; later edits to those files make installation fail.
        var (manifestSha, filesSha, _) = ModelIntegrity.Compute(Path.Combine(Repo, "model", "alpha"), "alpha");
        var doc = new JsonObject
        {
            ["generated"] = "2026-01-01T00:00:00Z",
            ["launcher"] = new JsonObject
            {
                ["version"] = "9.9.0",
                ["packages"] = new JsonObject
                {
                    [LauncherUpdater.CurrentRid] = new JsonObject
                    {
                        ["path"] = "dist/" + ZipName,
                        ["size"] = new FileInfo(zip).Length,
                        ["sha256"] = sha ?? ContentHash.Sha256File(zip),
                    },
                },
            },
            ["models"] = new JsonArray(new JsonObject
            {
                ["id"] = "alpha", ["version"] = "1.0.0", ["manifestSha256"] = manifestSha, ["filesSha256"] = filesSha,
            }),
        };
        var text = doc.ToJsonString();
        // Signing uses KeyId, the name TrustTestKey registered for this key.
        File.WriteAllText(Path.Combine(Repo, "version.json"), sign ? ManifestSignature.SignDocument(text, Key, KeyId) : text);
    }
}
