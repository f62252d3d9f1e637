/*
 * Runs the GC-SAVEDOG executable as a child process for each of its commands (keygen, sign,
 * verify, verify-model, apply, status, help, version) and checks exit codes, output and the files
 * it leaves. The constructor builds a minimal install under _root/inst: a shell-script launcher GC
 * that appends "old" to started.log, and a VERSION.txt reading "old". Package stages package.zip,
 * version.json and apply-request.json in .GC/update for apply to consume. Run sets GC_TRUSTED_KEYS
 * per call, so each test decides whether the class's key is trusted.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using GC.Services;
using Xunit;

namespace GC.Tests;

/// <summary>GC-SAVEDOG run as a process, on install directories and packages made here.</summary>
public sealed class SavedogTests : IDisposable
{
    /// <summary>
    /// One P-256 key is created per class load and shared by every test; Trusted lists it as key id
    /// "t1" in the "id:base64" form GC_TRUSTED_KEYS takes.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string Trusted = "t1:" + ManifestSignature.ExportPublicKeyBase64(Key);
    /// <summary>
    /// The executable is located once, when the type initializes; if it is not built, FindExe
    /// throws and every test in the class fails.
    /// </summary>
    private static readonly string Exe = FindExe();

    private readonly string _root = Directory.CreateTempSubdirectory("savedog-").FullName;
    private string Inst => Path.Combine(_root, "inst");
    /// <summary>
    /// Upd is passed to GC-SAVEDOG with --update, and it is where the launcher scripts write
    /// started.log and health.json.
    /// </summary>
    private string Upd => Path.Combine(Inst, ".GC", "update");

    public SavedogTests()
    {
        Directory.CreateDirectory(Upd);
        // The original launcher logs "old" when started, which tells tests whether the old install
        // was restarted.
        WriteScript(Path.Combine(Inst, "GC"), "echo old >> \"$d/.GC/update/started.log\"");
        File.WriteAllText(Path.Combine(Inst, "VERSION.txt"), "old");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Keygen_then_sign_exits_5_until_the_key_is_trusted()
    {
        string keys = Path.Combine(_root, "keys"), pem = Path.Combine(keys, "gc-signing.pem");
        // keygen is expected to write gc-signing.pem and gc-signing.pub into keys and to print a
        // KeyEntry line for the id.
        var gen = Run(null, "keygen", "--out", keys, "--key-id", "t-key");
        Assert.Equal(0, gen.Code);
        Assert.Contains("new KeyEntry(\"t-key\"", gen.Out);
        string pub = File.ReadAllText(Path.Combine(keys, "gc-signing.pub")).Trim();

        string m = Manifest("1.0.0", sign: false);
        // Signing with a key id absent from GC_TRUSTED_KEYS is expected to exit 5. Naming it as
        // "t-key:<pub>" lets the same command exit 0 and write the keyId into the manifest.
        Assert.Equal(5, Run(null, "sign", "--manifest", m, "--key", pem, "--key-id", "t-key").Code);
        Assert.Equal(0, Run("t-key:" + pub, "sign", "--manifest", m, "--key", pem, "--key-id", "t-key").Code);
        Assert.Contains("\"keyId\": \"t-key\"", File.ReadAllText(m));
        // A key file that does not exist is expected to exit 4.
        Assert.Equal(4, Run(null, "sign", "--manifest", m, "--key", Path.Combine(keys, "none.pem")).Code);
    }

    [Fact]
    public void Verify_trusts_only_named_keys_and_refuses_a_changed_byte()
    {
        string m = Manifest("1.0.0");
        Assert.Equal(0, Run(Trusted, "verify", "--manifest", m).Code);
        var json = Run(Trusted, "verify", "--manifest", m, "--json");
        Assert.Contains("Verified", json.Out);
        Assert.Contains("\"t1\"", json.Out);
        // With no trusted keys, a correctly signed manifest still fails verification with code 2.
        Assert.Equal(2, Run(null, "verify", "--manifest", m).Code);

        // Changing the version after signing alters the signed text, so verify is expected to exit
        // 2 and report Invalid. Omitting --manifest is expected to exit 3.
        File.WriteAllText(m, File.ReadAllText(m).Replace("1.0.0", "1.0.1"));
        var broken = Run(Trusted, "verify", "--manifest", m);
        Assert.Equal(2, broken.Code);
        Assert.Contains("Invalid", broken.Out);
        Assert.Equal(3, Run(Trusted, "verify").Code);
    }

    [Fact]
    public void VerifyModel_checks_files_against_the_record()
    {
        string dir = Path.Combine(_root, "m");
        Directory.CreateDirectory(dir);
        // The record holds the real SHA-256 of demo.json, so it matches until the appended space
        // makes verify-model exit 2.
        File.WriteAllText(Path.Combine(dir, "demo.json"), "{\"id\":\"demo\"}");
        File.WriteAllText(Path.Combine(dir, "demo.integrity.json"),
            $"{{\"id\":\"demo\",\"files\":{{\"demo.json\":\"{ContentHash.Sha256File(Path.Combine(dir, "demo.json"))}\"}}}}");

        var ok = Run(null, "verify-model", "--dir", dir, "--id", "demo", "--json");
        Assert.Equal(0, ok.Code);
        Assert.Contains("true", ok.Out);
        File.AppendAllText(Path.Combine(dir, "demo.json"), " ");
        Assert.Equal(2, Run(null, "verify-model", "--dir", dir, "--id", "demo").Code);
        // Leaving out --id is expected to exit 3.
        Assert.Equal(3, Run(null, "verify-model", "--dir", dir).Code);
    }

    [Fact]
    public void Apply_replaces_the_install_starts_the_new_launcher_and_records_it()
    {
        Package("1.1.0", healthy: true);
        // --timeout 20 bounds the wait for the new launcher; the healthy script writes health.json
        // and then stays alive for one second.
        var r = Run(Trusted, "apply", "--update", Upd, "--timeout", "20", "--json");

        Assert.Equal(0, r.Code);
        Assert.Contains("\"applied\"", r.Out);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));
        Assert.Contains("1.1.0", File.ReadAllText(Path.Combine(Upd, "started.log")));
        Assert.Contains("1.1.0", File.ReadAllText(Path.Combine(Upd, "last-good.json")));
        // After a successful apply, last-good.json names 1.1.0 and the request file has been
        // consumed.
        Assert.False(File.Exists(Path.Combine(Upd, "apply-request.json")));
    }

    [Fact]
    public void Apply_rolls_back_and_restarts_the_old_launcher_when_the_new_one_exits()
    {
        Package("1.2.0", healthy: false);
        // The unhealthy script exits 1 without writing health.json; apply is expected to exit 8
        // and to leave VERSION.txt restored to "old".
        Assert.Equal(8, Run(Trusted, "apply", "--update", Upd, "--timeout", "20").Code);

        Assert.Equal("old", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));
        // The old launcher is restarted asynchronously, so the test polls the log for up to 5 s
        // and shows the log on failure.
        Assert.True(SpinWait.SpinUntil(() => Log().Contains("old"), 5000), Log());
        Assert.Contains("1.2.0 failing", Log());
        var status = Run(null, "status", "--update", Upd, "--json");
        Assert.Equal(0, status.Code);
        Assert.Contains("\"rolledback\"", status.Out);
    }

    [Fact]
    public void Apply_refuses_an_unsigned_manifest_only_when_the_request_requires_a_signature()
    {
        Package("1.3.0", healthy: true, sign: false);
        // An unsigned manifest with requireSignature true is expected to exit 2, record "refused"
        // in state.json, and leave the install untouched.
        Assert.Equal(2, Run(Trusted, "apply", "--update", Upd).Code);
        Assert.Contains("\"refused\"", File.ReadAllText(Path.Combine(Upd, "state.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));

        // The same unsigned package with requireSignature false is applied, with a warning on
        // stderr.
        Package("1.3.0", healthy: true, sign: false, require: false);
        var r = Run(Trusted, "apply", "--update", Upd, "--timeout", "20");
        Assert.Equal(0, r.Code);
        Assert.Contains("Manifest is unsigned; continuing", r.Err);
    }

    [Theory]
    [InlineData("size")]
    [InlineData("sha256")]
    [InlineData("unsafe")]
    [InlineData("signed sha256")]
    public void Apply_refuses_a_package_that_does_not_match_or_is_unsafe(string fault)
    {
        // Each case changes one thing. "size" makes the request claim 1 byte. "sha256" puts 64
        // zeros in both request and manifest. "unsafe" adds an entry whose path climbs out of the
        // extraction directory. "signed sha256" puts zeros in the manifest only. Every case
        // expects exit 5, state "failed", an unchanged install, and no evil.txt under _root.
        Package("1.4.0", healthy: true, unsafeEntry: fault == "unsafe", size: fault == "size" ? 1 : null,
            sha: fault == "sha256" ? new string('0', 64) : null, signedSha: fault == "signed sha256" ? new string('0', 64) : null);
        Assert.Equal(5, Run(Trusted, "apply", "--update", Upd).Code);
        Assert.Contains("\"failed\"", File.ReadAllText(Path.Combine(Upd, "state.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
    }

    [Fact]
    public void Apply_dry_run_checks_and_changes_nothing()
    {
        Package("1.5.0", healthy: true);
        // A dry run reports "checked" but leaves the request in place and starts no launcher.
        var r = Run(Trusted, "apply", "--update", Upd, "--dry-run", "--json");
        Assert.Equal(0, r.Code);
        Assert.Contains("\"checked\"", r.Out);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));
        Assert.True(File.Exists(Path.Combine(Upd, "apply-request.json")));
        Assert.False(File.Exists(Path.Combine(Upd, "started.log")));
    }

    [Fact]
    public void Apply_of_the_version_already_good_leaves_the_install_alone()
    {
        // last-good names version "1.6" and the package is "1.6.0"; the expected "applied" with no
        // replacement and no launcher start means these count as the same version.
        File.WriteAllText(Path.Combine(Upd, "last-good.json"), "{\"version\":\"1.6\",\"packageName\":\"GC\"}");
        Package("1.6.0", healthy: true);
        var r = Run(Trusted, "apply", "--update", Upd, "--json");
        Assert.Equal(0, r.Code);
        Assert.Contains("\"applied\"", r.Out);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Inst, "VERSION.txt")));
        Assert.False(File.Exists(Path.Combine(Upd, "started.log")));
    }

    [Fact]
    public void Status_reads_state_last_good_and_health()
    {
        // With no state files, status prints its no-record message; once health.json exists, it
        // reports that file's version, pid and ok.
        Assert.Contains("没有更新记录", Run(null, "status", "--update", Upd).Out);
        File.WriteAllText(Path.Combine(Upd, "health.json"), "{\"version\":\"2.0\",\"pid\":42,\"ok\":true}");
        var r = Run(null, "status", "--update", Upd);
        Assert.Equal(0, r.Code);
        Assert.Contains("健康标记: v2.0 pid=42 ok=True", r.Out);
    }

    [Fact]
    public void Help_version_and_an_unknown_command()
    {
        Assert.Contains("verify-model", Run(null, "help").Out);
        var v = Run(null, "version");
        Assert.Equal(0, v.Code);
        Assert.Contains("GC-SAVEDOG", v.Out);
        // An unknown command is expected to exit 3, name the command on stderr, and print usage
        // listing apply on stdout.
        var u = Run(null, "frobnicate");
        Assert.Equal(3, u.Code);
        Assert.Contains("未知命令: frobnicate", u.Err);
        Assert.Contains("apply", u.Out);
    }

    // ----- fixtures -----

    private string Log() => File.Exists(Path.Combine(Upd, "started.log")) ? File.ReadAllText(Path.Combine(Upd, "started.log")) : "";

    /// <summary>
    /// Writes a minimal version.json holding a version and a linux-x64 package sha, signed with key
    /// id "t1" unless sign is false; the default path is _root/version.json.
    /// </summary>
    private string Manifest(string version, bool sign = true, string path = "", string sha = "")
    {
        path = path.Length > 0 ? path : Path.Combine(_root, "version.json");
        string text = $"{{\"version\":\"{version}\",\"launcher\":{{\"packages\":{{\"linux-x64\":{{\"sha256\":\"{sha}\"}}}}}}}}";
        File.WriteAllText(path, sign ? ManifestSignature.SignDocument(text, Key, "t1") : text);
        return path;
    }

    /// <summary>package.zip holding a launcher "GC" (a shell script) and VERSION.txt, its manifest and request
    /// (both name sha, else the package's own; signedSha replaces it in the manifest alone).</summary>
    private void Package(string version, bool healthy, bool sign = true, bool require = true,
        bool unsafeEntry = false, long? size = null, string? sha = null, string? signedSha = null)
    {
        string zip = Path.Combine(Upd, "package.zip");
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // The healthy script logs its version, writes health.json with its own pid ($$) and ok
            // true, then sleeps 1 s. The unhealthy one logs "<version> failing" and exits 1.
            string body = healthy
                ? $"echo {version} >> \"$d/.GC/update/started.log\"\nprintf '{{\"version\":\"{version}\",\"pid\":%s,\"ok\":true}}' $$ > \"$d/.GC/update/health.json\"\nsleep 1"
                : $"echo {version} failing >> \"$d/.GC/update/started.log\"\nexit 1";
            var gc = archive.CreateEntry("GC");
            // The Unix mode 755 is stored in the upper 16 bits of the entry's external attributes.
            gc.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            using (var w = new StreamWriter(gc.Open())) w.Write(Script(body));
            using (var w = new StreamWriter(archive.CreateEntry("VERSION.txt").Open())) w.Write(version);
            if (unsafeEntry)
                using (var w = new StreamWriter(archive.CreateEntry("../../../evil.txt").Open())) w.Write("x");
        }

        // sha defaults to the real hash of the zip just written. The manifest gets signedSha when
        // given, otherwise sha; the request always gets sha.
        sha ??= ContentHash.Sha256File(zip);
        Manifest(version, sign, Path.Combine(Upd, "version.json"), signedSha ?? sha);
        // packageSize defaults to the zip's actual length, so size 1 is the only size mismatch.
        File.WriteAllText(Path.Combine(Upd, "apply-request.json"),
            $"{{\"version\":\"{version}\",\"rid\":\"linux-x64\",\"packageName\":\"GC\"," +
            $"\"packageSize\":{size ?? new FileInfo(zip).Length},\"packageSha256\":\"{sha}\"," +
            $"\"requireSignature\":{(require ? "true" : "false")}}}");
    }

    /// <summary>
    /// Every script silences its output and sets d to its own directory, so $d/.GC/update resolves
    /// to Upd when the script runs from Inst.
    /// </summary>
    private static string Script(string body) => "#!/bin/sh\nexec >/dev/null 2>&1\nd=$(dirname \"$0\")\n" + body + "\n";

    private static void WriteScript(string path, string body)
    {
        File.WriteAllText(path, Script(body));
        // SetUnixFileMode is called only off Windows.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32("755", 8));
    }

    private static (int Code, string Out, string Err) Run(string? trustedKeys, params string[] args)
    {
        var psi = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        // The inherited GC_TRUSTED_KEYS is removed first, so null means no trusted keys rather
        // than whatever this process holds, such as the key UpdateTests' module initializer adds.
        psi.Environment.Remove("GC_TRUSTED_KEYS");
        if (trustedKeys is not null) psi.Environment["GC_TRUSTED_KEYS"] = trustedKeys;
        using var p = Process.Start(psi)!;
        // Stdout is read asynchronously while stderr is read synchronously, so neither pipe can
        // fill and block the child.
        var stdout = p.StandardOutput.ReadToEndAsync();
        string stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout.Result, stderr);
    }

    /// <summary>Beside the test assembly, else the GC-SAVEDOG project's own output.</summary>
    private static string FindExe()
    {
        // FindExe looks beside the test assembly first, then walks up every parent directory,
        // checking GC-SAVEDOG/bin/Debug and then Release under net10.0.
        string beside = Path.Combine(AppContext.BaseDirectory, SavedogFiles.ExecutableName);
        if (File.Exists(beside)) return beside;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            foreach (string config in new[] { "Debug", "Release" })
            {
                string p = Path.Combine(d.FullName, "GC-SAVEDOG", "bin", config, "net10.0", SavedogFiles.ExecutableName);
                if (File.Exists(p)) return p;
            }
        throw new FileNotFoundException("GC-SAVEDOG not built");
    }
}
