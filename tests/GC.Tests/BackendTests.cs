/*
 * Drives the backend's HTTP routes end to end. Each test gets fresh temporary install and source
 * folders, a backend on a free loopback port, and a client that sends the session token with every
 * request. InitializeAsync builds a source folder holding two models before the first server
 * starts. Restart replaces the server over the same install folder, so tests can check what
 * survives a restart. Call turns each response into a status and a parsed body, and WaitForJobs
 * polls the download list until the expected jobs have stopped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GC.Services;
using GC.UI.Server;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GC.Tests;

/// <summary>The backend's routes, as GC-UI calls them, on an install directory made here.</summary>
public sealed class BackendTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folders, and
    /// DisposeAsync deletes both.
    /// </summary>
    private readonly string _inst = Directory.CreateTempSubdirectory("gc-backend-").FullName;
    private readonly string _source = Directory.CreateTempSubdirectory("gc-source-").FullName;
    private readonly HttpClient _http = new();
    /// <summary>
    /// The same port is used by every Restart, so the client's base address stays valid across
    /// restarts.
    /// </summary>
    private readonly int _port = LauncherTests.FreePort();
    private WebApplication _app = null!;

    public async Task InitializeAsync()
    {
        // The factory is set only when none is set yet, so the first test class to run installs it
        // and the others keep it.
        DownloadModuleHost.Factory ??= new GC.Download.DownloadModuleFactory();
        // The token is set before Restart starts the server, and the client header carries the
        // same value so that requests are accepted.
        Environment.SetEnvironmentVariable("GC_UI_TOKEN", "backend-test-token");
        _http.DefaultRequestHeaders.Add(GcUiContract.TokenHeader, "backend-test-token");
        foreach (var id in new[] { "alpha", "beta" })
        {
            // Lays out model/ID/ID.json beside model/ID/ID.model/ID.dll. CreateDirectory returns
            // the .model folder, so Parent is model/ID.
            var dir = Directory.CreateDirectory(Path.Combine(_source, "model", id, id + ".model")).Parent!.FullName;
            // With $$, single braces stay literal JSON and {{id}} interpolates. For alpha the
            // manifest has id "alpha", names in zh-CN and en, and version 1.0.0.
            File.WriteAllText(Path.Combine(dir, id + ".json"), $$"""{"id":"{{id}}","name":{"zh-CN":"模型{{id}}","en":"Model {{id}}"},"version":"1.0.0"}""");
            // 4096 zero bytes serve as the model file's body.
            File.WriteAllBytes(Path.Combine(dir, id + ".model", id + ".dll"), new byte[4096]);
        }
        // Only alpha gets a preview file. The index test reads these four bytes back and checks
        // that beta reports no preview.
        File.WriteAllBytes(Path.Combine(_source, "model", "alpha", "alpha.model", "preview.png"), [0x89, 0x50, 0x4E, 0x47]);
        await Restart();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(_inst, true);
        Directory.Delete(_source, true);
    }

    private async Task Restart()
    {
        // _app is null only on the call from InitializeAsync. Later calls dispose the running
        // server first so that the port can be bound again.
        if (_app is not null) await _app.DisposeAsync();
        _app = BackendServer.Start([], _port, new AppPaths(_inst));
        await _app.StartAsync();
        // ??= keeps the first address, because an HttpClient throws if BaseAddress is changed
        // after it has sent a request.
        _http.BaseAddress ??= new Uri($"http://127.0.0.1:{_port}");
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> Call(string method, string path, object? body = null)
    {
        // A null body sends no content, as GET, DELETE and the bare POSTs here do.
        var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty response yields a default JsonElement, on which any GetProperty throws. Clone
        // gives a root that stays usable apart from its JsonDocument.
        return (response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    /// <summary>
    /// Returns the id the backend assigns to the new source. The URL here is a plain folder path.
    /// </summary>
    private async Task<string> AddSource(string url) => (await Call("POST", "/api/sources", new { url })).Body.GetProperty("id").GetString()!;

    /// <summary>
    /// Polls at most 100 times, 100 ms apart (about ten seconds). It returns only when the list
    /// holds exactly count jobs and none is active, so a list that briefly has fewer jobs keeps it
    /// waiting.
    /// </summary>
    private async Task<JsonElement> WaitForJobs(int count)
    {
        for (var i = 0; i < 100; i++)
        {
            var jobs = (await Call("GET", "/api/downloads")).Body;
            if (jobs.GetArrayLength() == count && jobs.EnumerateArray().All(j => !j.GetProperty("isActive").GetBoolean())) return jobs;
            await Task.Delay(100);
        }
        throw new TimeoutException("downloads did not finish");
    }

    [Fact]
    public async Task Sources_are_added_toggled_and_removed_but_built_in_ones_only_disabled()
    {
        // The trailing slash does not change the source's name: it still equals the folder's own
        // name, as the next assertion checks.
        var id = await AddSource(_source + "/");
        var sources = (await Call("GET", "/api/sources")).Body.EnumerateArray().ToList();
        Assert.Contains(sources, s => s.GetProperty("id").GetString() == id && s.GetProperty("name").GetString() == Path.GetFileName(_source));
        Assert.False((await Call("PATCH", $"/api/sources/{id}?enabled=false")).Body.GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await Call("DELETE", $"/api/sources/{id}")).Status);

        // Picks the first builtIn source from the list read before the deletion. A built-in source
        // answers DELETE with 400 but can still be disabled.
        var builtIn = sources.First(s => s.GetProperty("builtIn").GetBoolean()).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("DELETE", $"/api/sources/{builtIn}")).Status);
        Assert.False((await Call("PATCH", $"/api/sources/{builtIn}?enabled=false")).Body.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Index_downloads_and_local_models_follow_each_other()
    {
        var id = await AddSource(_source);
        // The first index of a new source with force false still lists both models, and none of
        // them is installed yet.
        var index = (await Call("POST", $"/api/sources/{id}/index", new { force = false })).Body;
        Assert.Equal(2, index.GetProperty("models").GetArrayLength());
        Assert.All(index.GetProperty("models").EnumerateArray(), m => Assert.False(m.GetProperty("installed").GetBoolean()));

        // Two jobs are queued back to back, and WaitForJobs(2) waits until both have stopped.
        await Call("POST", "/api/downloads", new { sourceId = id, modelId = "alpha" });
        await Call("POST", "/api/downloads", new { sourceId = id, modelId = "beta" });
        var jobs = await WaitForJobs(2);
        Assert.All(jobs.EnumerateArray(), j => Assert.Equal("Completed", j.GetProperty("state").GetString()));
        // Installs land under .GC/model/ID in the install folder.
        Assert.True(File.Exists(Path.Combine(_inst, ".GC", "model", "alpha", "alpha.json")));

        index = (await Call("POST", $"/api/sources/{id}/index", new { force = false })).Body;
        // A second index reports the version read from each installed manifest.
        Assert.All(index.GetProperty("models").EnumerateArray(), m => Assert.Equal("1.0.0", m.GetProperty("installedVersion").GetString()));
        var models = (await Call("GET", "/api/models")).Body;
        // The local list answers alpha before beta, which lets models[0] and models[1] stand for
        // them below.
        Assert.Equal(["alpha", "beta"], models.EnumerateArray().Select(m => m.GetProperty("id").GetString()));
        // previewUrl is a path relative to the client's base address, and fetching it returns the
        // bytes written in InitializeAsync.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], await _http.GetByteArrayAsync(models[0].GetProperty("previewUrl").GetString()));
        Assert.False(models[1].GetProperty("hasPreview").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await Call("DELETE", "/api/models/alpha")).Status);
        // The second delete finds nothing to remove and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Call("DELETE", "/api/models/alpha")).Status);
        // After clear, no finished job remains in the list.
        Assert.Equal(HttpStatusCode.OK, (await Call("POST", "/api/downloads/clear")).Status);
        Assert.Equal(0, (await Call("GET", "/api/downloads")).Body.GetArrayLength());
    }

    [Fact]
    public async Task An_unreachable_source_answers_in_words_and_an_unknown_model_is_refused()
    {
        // The folder does not exist. Indexing still answers with a body whose error is readable
        // text, not a key starting with "dl.".
        var id = await AddSource(Path.Combine(_source, "missing"));
        var index = (await Call("POST", $"/api/sources/{id}/index", new { force = true })).Body;
        Assert.False(index.GetProperty("error").GetString()!.StartsWith("dl."));
        var good = await AddSource(_source);
        // gamma is not in this source, so queueing it is refused with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Call("POST", "/api/downloads", new { sourceId = good, modelId = "gamma" })).Status);
    }

    [Fact]
    public async Task A_failed_download_stays_for_retry_until_removed()
    {
        // A source folder that is a link is refused by the installer.
        var real = Path.Combine(_source, "gamma-real");
        Directory.CreateDirectory(Path.Combine(real, "gamma.model"));
        File.WriteAllText(Path.Combine(real, "gamma.json"), """{"id":"gamma","version":"1.0.0"}""");
        // model/gamma in the source becomes a symbolic link to gamma-real, which the installer
        // refuses.
        Directory.CreateSymbolicLink(Path.Combine(_source, "model", "gamma"), real);
        var id = await AddSource(_source);
        await Call("POST", "/api/downloads", new { sourceId = id, modelId = "gamma" });
        // Exactly one job is expected, and it must have stopped.
        var job = (await WaitForJobs(1))[0];
        Assert.True(job.GetProperty("canRetry").GetBoolean());
        Assert.Equal("Failed", job.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(job.GetProperty("error").GetString()));

        // clear runs here, yet the retry below still finds gamma by model id, so a failed job
        // outlives clear.
        await Call("POST", "/api/downloads/clear");
        // Once the source is mended, the retry answers with the new run, not the failed one.
        Directory.Delete(Path.Combine(_source, "model", "gamma"));
        Directory.Move(real, Path.Combine(_source, "model", "gamma"));
        // The retry answers with the new job's state, not "Failed".
        Assert.NotEqual("Failed", (await Call("POST", "/api/downloads/gamma/retry")).Body.GetProperty("state").GetString());
        Assert.Equal("Completed", (await WaitForJobs(1))[0].GetProperty("state").GetString());
        // DELETE removes the job by model id; afterwards cancel finds no job and answers 404.
        Assert.Equal(HttpStatusCode.OK, (await Call("DELETE", "/api/downloads/gamma")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Call("POST", "/api/downloads/gamma/cancel")).Status);
    }

    [Fact]
    public void The_same_model_is_not_queued_twice_while_its_job_is_active()
    {
        // Uses the services directly, without HTTP, so that the two Enqueue results can be
        // compared by reference.
        var services = new AppServices(new AppPaths(_inst));
        // Blocks on the fetch with .Result and queues the first model it lists.
        var model = services.DownloadModule.Sources.FetchAsync(new GC.Models.ModelSource { Id = "s", Url = _source }, false, null, default).Result.Models[0];
        var downloads = services.DownloadModule.Downloads;
        var first = downloads.Enqueue(model);
        // While the first job is active, a second Enqueue of the same model returns that same job
        // object.
        Assert.Same(first, downloads.Enqueue(model));
        // Waits up to ten seconds so that the job ends before DisposeAsync deletes the folders it
        // writes to.
        SpinWait.SpinUntil(() => !first.IsActive, 10_000);
    }

    [Fact]
    public async Task Settings_patch_changes_only_given_fields_and_the_language_of_texts()
    {
        var before = (await Call("GET", "/api/settings")).Body;
        Assert.Contains(before.GetProperty("languages").EnumerateArray(), l => l.GetProperty("code").GetString() == "en");
        // With memoryAuto false, a memoryMb of 100 comes back as a budget of 256. Fields not sent,
        // such as renderFps and requireSignedManifest, keep their earlier values.
        var after = (await Call("PATCH", "/api/settings", new { language = "zh-CN", memoryAuto = false, memoryMb = 100 })).Body;
        Assert.Equal(256, after.GetProperty("memoryBudgetMb").GetInt32());
        Assert.Equal(before.GetProperty("renderFps").GetInt32(), after.GetProperty("renderFps").GetInt32());
        Assert.Equal(before.GetProperty("requireSignedManifest").GetBoolean(), after.GetProperty("requireSignedManifest").GetBoolean());

        var id = await AddSource(_source);
        await Call("POST", "/api/downloads", new { sourceId = id, modelId = "alpha" });
        // statusText follows the language setting: the job finished under zh-CN reads "Done" on
        // the next GET after switching to en, with no new download.
        Assert.Equal("已完成", (await WaitForJobs(1))[0].GetProperty("statusText").GetString());
        await Call("PATCH", "/api/settings", new { language = "en" });
        Assert.Equal("Done", (await Call("GET", "/api/downloads")).Body[0].GetProperty("statusText").GetString());
    }

    [Fact]
    public async Task About_names_the_launcher_with_no_contributors_offline()
    {
        // No contributors come back in this run, and the version equals the launcher's own
        // constant.
        var about = (await Call("GET", "/api/about")).Body;
        Assert.Equal("GC", about.GetProperty("appName").GetString());
        Assert.Equal(LauncherRuntimeInfo.CurrentLauncherVersion, about.GetProperty("version").GetString());
        Assert.Equal(0, about.GetProperty("contributors").GetArrayLength());
    }

    [Fact]
    public async Task Accounts_register_with_captcha_sign_in_once_a_day_and_stay_logged_in()
    {
        // Fetches a captcha and splits its question on spaces into three tokens: for "7 - 3", q[1]
        // is "-" and the answer is 4. With solved false it sends "-1" instead.
        async Task<HttpStatusCode> Register(string username, bool solved = true)
        {
            var captcha = (await Call("GET", "/api/auth/captcha")).Body;
            var q = captcha.GetProperty("question").GetString()!.Split(' ');
            var answer = q[1] == "+" ? int.Parse(q[0]) + int.Parse(q[2]) : int.Parse(q[0]) - int.Parse(q[2]);
            return (await Call("POST", "/api/auth/register", new { username, password = "secret1", captchaId = captcha.GetProperty("id").GetString(), captcha = solved ? answer.ToString() : "-1" })).Status;
        }
        // SHA-512 of "secret1:" plus the salt, in Base64: the older fast hash. New records must
        // not store it, while the legacy files below are written with it.
        static string FastHash(string salt) => Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes("secret1:" + salt)));
        Assert.Equal(HttpStatusCode.BadRequest, await Register("ann", solved: false));
        Assert.Equal(HttpStatusCode.OK, await Register("ann"));
        var users = Path.Combine(_inst, ".GC", "user");
        // pw.yaml is read as "key: value" lines, split only at the first ": ".
        var stored = File.ReadAllLines(Path.Combine(users, "ann", "pw.yaml")).Select(l => l.Split(": ", 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        Assert.NotEqual(FastHash(stored["pw_salt"]), stored["pw_hash"]);
        // "ann.b" and "ann_b" would share one folder: the second is refused.
        Assert.Equal(HttpStatusCode.OK, await Register("ann.b"));
        Assert.Equal(HttpStatusCode.BadRequest, await Register("ann_b"));

        Assert.Equal(HttpStatusCode.Unauthorized, (await Call("POST", "/api/auth/login", new { username = "ann", password = "nope" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Call("POST", "/api/auth/login", new { username = "ann", password = "secret1" })).Status);
        // The first sign-in of the day pays 10 points; a second one the same day is refused.
        Assert.Equal(10, (await Call("POST", "/api/auth/sign-in")).Body.GetProperty("reward").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/auth/sign-in")).Status);
        // 10 points cannot pay for a 50-point preset colour.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/api/auth/theme", new { color = "#E74C3C" })).Status);

        var record = Path.Combine(users, "ann", "pw.yaml");
        // Raises the stored points from 10 to 100 on disk. The restarted server reads the record,
        // and /me still answers, so the login survives the restart.
        File.WriteAllText(record, File.ReadAllText(record).Replace("points: 10", "points: 100"));
        await Restart();
        Assert.Equal(100, (await Call("GET", "/api/auth/me")).Body.GetProperty("points").GetInt32());
        // A preset colour costs 50; changing again within the hour refunds 80% of it.
        Assert.Equal(50, (await Call("POST", "/api/auth/theme", new { color = "#E74C3C" })).Body.GetProperty("account").GetProperty("points").GetInt32());
        // The payment time is kept in UTC: a restart in another time zone leaves the hour as it was.
        Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
        // ClearCachedData makes .NET read TZ again, so the restarted server runs with a local time
        // of UTC+8.
        TimeZoneInfo.ClearCachedData();
        await Restart();
        // refundSecondsLeft counts down from 3600 after the payment, and the range allows for time
        // spent between requests.
        var left = (await Call("GET", "/api/auth/me")).Body.GetProperty("refundSecondsLeft").GetInt32();
        // TZ is restored before the assertion that could throw, so later tests see the original
        // zone.
        Environment.SetEnvironmentVariable("TZ", null);
        TimeZoneInfo.ClearCachedData();
        Assert.InRange(left, 3500, 3600);
        // A second change within the hour refunds 80% of 50, which is 40.
        Assert.Equal(40, (await Call("POST", "/api/auth/theme", new { color = "#27AE60" })).Body.GetProperty("refunded").GetInt32());
        await Call("POST", "/api/auth/logout");
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call("GET", "/api/auth/me")).Status);

        // Older records (user/NAME.yaml, fast hash) move into their folder and still log in; one whose
        // folder cannot be written keeps its file.
        foreach (var name in new[] { "bob", "cy" })
            File.WriteAllText(Path.Combine(users, name + ".yaml"), $"username: {name}\npw_hash: {FastHash("s")}\npw_salt: s\n");
        // A plain file named cy blocks creating the folder cy, so cy.yaml must stay where it is.
        File.WriteAllText(Path.Combine(users, "cy"), "");
        await Restart();
        Assert.True(File.Exists(Path.Combine(users, "cy.yaml")));
        Assert.Equal(HttpStatusCode.OK, (await Call("POST", "/api/auth/login", new { username = "bob", password = "secret1" })).Status);
        // After the login, bob's moved record no longer holds the fast hash.
        Assert.DoesNotContain(FastHash("s"), File.ReadAllText(Path.Combine(users, "bob", "pw.yaml")));
    }

    [Fact]
    public async Task Open_hands_an_existing_folder_to_the_file_manager()
    {
        var bin = Directory.CreateDirectory(Path.Combine(_inst, "fakebin")).FullName;
        var opener = Path.Combine(bin, "xdg-open");
        // A shell script named xdg-open that writes its first argument to a file called opened in
        // the same folder.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > {bin}/opened\n");
        // Mode 755 in octal makes the script executable.
        File.SetUnixFileMode(opener, (UnixFileMode)Convert.ToInt32("755", 8));
        var path = Environment.GetEnvironmentVariable("PATH");
        // The script's folder goes first on PATH, so a lookup of xdg-open through PATH finds it
        // before any other.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Assert.True((await Call("POST", "/api/open", new { path = _source })).Body.GetProperty("ok").GetBoolean());
            // The script runs in another process, so the test polls for its output for up to 50 ×
            // 100 ms.
            for (var i = 0; i < 50 && !File.Exists(Path.Combine(bin, "opened")); i++) await Task.Delay(100);
            Assert.Equal(_source, File.ReadAllText(Path.Combine(bin, "opened")).Trim());
            // A path that does not exist answers ok false.
            Assert.False((await Call("POST", "/api/open", new { path = Path.Combine(_source, "none") })).Body.GetProperty("ok").GetBoolean());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
