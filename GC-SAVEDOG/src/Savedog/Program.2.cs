/*
 * Runs the command-line update helper: Main picks a subcommand from the first argument, Parse
 * turns the remaining arguments into a case-insensitive option map, and each subcommand reads that
 * map through Option, Int and Flag. apply, verify and verify-model delegate the real work to
 * Applier, ManifestSignature and ModelIntegrity, then print either plain text or, with --json, a
 * serialized report. keygen and sign create an ECDSA P-256 key pair and sign a manifest with it.
 * status reads back the state, last-good and health records from an update directory. The process
 * exit code carries each subcommand's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GC.Services;

namespace GC.Savedog;

/// <summary>GC-SAVEDOG：GC 启动器的更新守护进程。</summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // 控制台默认编码在 Windows 上是 GBK，版本日志里的 ✓✗— 会变成问号。
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        // Runs before dispatch, so every subcommand reads and writes JSON only after this setup.
        SavedogJson.Initialize();

        // With no arguments, or -h, --help or help first, this prints usage and exits 0 rather
        // than treating it as an unknown command.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            Help();
            return 0;
        }

        // Commands match case-insensitively, so "APPLY" and "apply" both run Apply; only the
        // arguments after the command become options.
        string cmd = args[0].ToLowerInvariant();
        Dictionary<string, string> opt = Parse(args.Skip(1).ToArray());

        return cmd switch
        {
            "apply" => Apply(opt),
            "verify" => Verify(opt),
            "verify-model" => VerifyModel(opt),
            "keygen" => Keygen(opt),
            "sign" => Sign(opt),
            "status" => Status(opt),
            "version" or "--version" => PrintVersion(),
            _ => Unknown(cmd),
        };
    }

    // ----- 子命令 -----

    private static int Apply(Dictionary<string, string> opt)
    {
        // The update directory is mandatory; missing or blank gives exit code 3 before any log or
        // applier is created.
        string update = Option(opt, "update", "");
        if (string.IsNullOrWhiteSpace(update))
        {
            Console.Error.WriteLine("apply 需要 --update <.GC/update>");
            return 3;
        }

        var options = new ApplyOptions
        {
            UpdateDir = update,
            InstallDir = Option(opt, "install", null),
            WaitPid = Int(opt, "wait-pid", 0),
            TimeoutSeconds = Int(opt, "timeout", 45),
            DryRun = Flag(opt, "dry-run"),
            Force = Flag(opt, "force"),
            RequireSignature = Int(opt, "require-signature", 1) != 0,
        };

        // The log file sits inside the update directory, resolved to an absolute path against the
        // current directory.
        var log = new Log(Path.Combine(Path.GetFullPath(update), SavedogFiles.Log));
        var applier = new Applier(options, log);
        int code = applier.Run();

        if (Flag(opt, "json"))
        {
            // In dry-run the JSON report is built from the apply request plus the exit code rather
            // than read from the state file; Version and PackageName become empty strings when the
            // request can't be read.
            if (options.DryRun)
            {
                var request = Json.Read<SavedogRequest>(Path.Combine(Path.GetFullPath(update), SavedogFiles.ApplyRequest));
                Console.WriteLine(Json.Serialize(new SavedogState
                {
                    Status = code == 0 ? "checked" : "failed",
                    Version = request?.Version ?? "",
                    PackageName = request?.PackageName ?? "",
                    Verified = code == 0,
                    Message = code == 0 ? "校验全部通过（未安装，dry-run）" : "校验未通过（dry-run）",
                }));
            }
            else
            {
                // Outside dry-run the JSON output is whatever state record the applier left in the
                // update directory.
                Console.WriteLine(Json.Serialize(Json.Read<SavedogState>(
                    Path.Combine(Path.GetFullPath(update), SavedogFiles.State))));
            }
        }

        // The applier's own code is returned unchanged, so its exit values pass straight through
        // to the caller.
        return code;
    }

    private static int Verify(Dictionary<string, string> opt)
    {
        string manifest = Option(opt, "manifest", "");
        if (string.IsNullOrWhiteSpace(manifest) || !File.Exists(manifest))
        {
            Console.Error.WriteLine("verify 需要 --manifest <version.json>");
            return 3;
        }

        // Defaults to requiring a signature; --require 0 passes false to ManifestSignature.Verify.
        bool require = Int(opt, "require", 1) != 0;
        ManifestVerification result = ManifestSignature.Verify(File.ReadAllText(manifest), require);

        if (Flag(opt, "json"))
        {
            var report = new VerifyReport
            {
                Trust = result.Trust.ToString(),
                KeyId = result.KeyId,
                Error = result.Error,
            };
            // Each key in SignatureKeyring.Keys is listed with its fingerprint, whatever the
            // manifest's outcome, so the output shows which keys count as trusted.
            foreach (SignatureKeyring.KeyEntry key in SignatureKeyring.Keys)
            {
                report.TrustedKeys.Add(new TrustedKey
                {
                    KeyId = key.KeyId,
                    Fingerprint = ManifestSignature.PublicKeyFingerprint(key.PublicKeyBase64),
                });
            }

            Console.WriteLine(Json.Serialize(report));
        }
        else
        {
            Console.WriteLine($"信任状态: {result.Trust}");
            if (result.KeyId is not null) Console.WriteLine("密钥: " + result.KeyId);
            if (result.Error is not null) Console.WriteLine("说明: " + result.Error);

            foreach (SignatureKeyring.KeyEntry key in SignatureKeyring.Keys)
            {
                Console.WriteLine($"受信任公钥: {key.KeyId} ({ManifestSignature.PublicKeyFingerprint(key.PublicKeyBase64)})");
            }
        }

        // Exit 0 only when the result is trusted, otherwise 2, in both text and JSON mode.
        return result.IsTrusted ? 0 : 2;
    }

    private static int VerifyModel(Dictionary<string, string> opt)
    {
        string dir = Option(opt, "dir", "");
        string id = Option(opt, "id", "");
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(id))
        {
            Console.Error.WriteLine("verify-model 需要 --dir <model 目录> --id <模型 id>");
            return 3;
        }

        IntegrityResult result = ModelIntegrity.VerifyForLoad(Path.GetFullPath(dir), id);
        if (Flag(opt, "json"))
        {
            Console.WriteLine(Json.Serialize(new VerifyModelReport
            {
                Ok = result.Ok,
                Present = result.Present,
                Message = result.Message,
            }));
        }
        else
        {
            Console.WriteLine($"{(result.Ok ? "OK" : "FAIL")} 记录={(result.Present ? "有" : "无")} {result.Message}");
        }

        // Exit 0 when the integrity check passes and 2 otherwise; the Present flag appears in the
        // output but does not change the code.
        return result.Ok ? 0 : 2;
    }

    /// <summary>
    /// 生成 ECDSA P-256 签名密钥对。
    /// 公钥输出成可以直接贴进 SignatureKeyring.cs 的
    /// new KeyEntry("&lt;keyId&gt;", "&lt;base64&gt;") 形式。
    /// </summary>
    private static int Keygen(Dictionary<string, string> opt)
    {
        string dir = Option(opt, "out", ".signing");
        string keyId = Option(opt, "key-id", "gc-2026-11");
        // Creating an existing directory is harmless, but both key files below are overwritten if
        // they already exist.
        Directory.CreateDirectory(dir);

        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string privatePath = Path.Combine(dir, "gc-signing.pem");
        string publicPath = Path.Combine(dir, "gc-signing.pub");
        File.WriteAllText(privatePath, key.ExportPkcs8PrivateKeyPem());
        // The same Base64 string goes to the .pub file, the console and the fingerprint, so all
        // three describe the one public key.
        string publicBase64 = ManifestSignature.ExportPublicKeyBase64(key);
        File.WriteAllText(publicPath, publicBase64 + "\n");

        Console.WriteLine("已生成 ECDSA P-256 密钥对：");
        Console.WriteLine("  私钥（绝不要提交）: " + privatePath);
        Console.WriteLine("  公钥（写进源码）  : " + publicPath);
        Console.WriteLine("  keyId             : " + keyId);
        Console.WriteLine("  公钥 Base64       : " + publicBase64);
        Console.WriteLine("  公钥指纹          : " + ManifestSignature.PublicKeyFingerprint(publicBase64));
        Console.WriteLine();
        Console.WriteLine("把下面一行加进 GC/src/Security/SignatureKeyring.cs 的 Keys 列表：");
        Console.WriteLine($"  new KeyEntry(\"{keyId}\", \"{publicBase64}\"),");
        return 0;
    }

    private static int Sign(Dictionary<string, string> opt)
    {
        string manifest = Option(opt, "manifest", "");
        string keyPath = Option(opt, "key", ".signing/gc-signing.pem");
        // The key id comes from --key-id first, then the GC_SIGNING_KEY_ID environment variable,
        // then the built-in default.
        string keyId = Option(opt, "key-id", Environment.GetEnvironmentVariable("GC_SIGNING_KEY_ID") ?? "gc-2026-11");

        if (string.IsNullOrWhiteSpace(manifest) || !File.Exists(manifest))
        {
            Console.Error.WriteLine("sign 需要 --manifest <version.json>");
            return 3;
        }

        using ECDsa? key = ManifestSignature.TryLoadPrivateKey(keyPath);
        if (key is null)
        {
            Console.Error.WriteLine("找不到可用的签名私钥: " + Path.GetFullPath(keyPath));
            return 4;
        }

        string signed = ManifestSignature.SignDocument(File.ReadAllText(manifest), key, keyId);
        // Without --out the manifest file is overwritten in place with the signed text.
        string outPath = Option(opt, "out", manifest);
        File.WriteAllText(outPath, signed);

        // The signed text is checked again with a signature required; the file is already written,
        // so exit 5 reports a signature that does not come out Verified without undoing the write.
        ManifestVerification check = ManifestSignature.Verify(signed, true);
        Console.WriteLine($"已签名: {outPath}（{check.Trust}）");
        return check.Trust == ManifestTrust.Verified ? 0 : 5;
    }

    private static int Status(Dictionary<string, string> opt)
    {
        // Defaults to .GC/update relative to the current directory.
        string dir = Path.GetFullPath(Option(opt, "update", ".GC/update"));
        // Each of the three records may be null when its file can't be read; the text output
        // prints a fallback line for each null, and JSON mode exits 0 either way.
        SavedogState? state = Json.Read<SavedogState>(Path.Combine(dir, SavedogFiles.State));
        LastGoodVersion? lastGood = Json.Read<LastGoodVersion>(Path.Combine(dir, SavedogFiles.LastGood));
        StartupHealth.HealthRecord? health = StartupHealth.Read(dir);

        if (Flag(opt, "json"))
        {
            Console.WriteLine(Json.Serialize(new StatusReport { State = state, LastGood = lastGood, Health = health }));
            return 0;
        }

        Console.WriteLine(state is null
            ? "没有更新记录"
            : $"最近更新: {state.Status} v{state.Version} -> {state.Message}（{state.At}）");
        Console.WriteLine(lastGood is null
            ? "上次成功版本: 未知"
            : $"上次成功版本: v{lastGood.Version}（{lastGood.PackageName}）");
        Console.WriteLine(health is null ? "健康标记: 无" : $"健康标记: v{health.Version} pid={health.Pid} ok={health.Ok}");
        return 0;
    }

    private static int PrintVersion()
    {
        Console.WriteLine("GC-SAVEDOG 1.0.0");
        Console.WriteLine("签名算法: ECDSA-P256-SHA256");
        return 0;
    }

    private static int Unknown(string cmd)
    {
        Console.Error.WriteLine("未知命令: " + cmd);
        Help();
        return 3;
    }

    private static void Help()
    {
        Console.WriteLine("""
            GC-SAVEDOG —— 启动器更新守护进程

              apply        --update <.GC/update> [--install <dir>] [--wait-pid N]
                           [--timeout 45] [--dry-run] [--force] [--json]
              verify       --manifest <version.json> [--require 1] [--json]
              verify-model --dir <model/ID> --id <ID> [--json]
              keygen       [--out .signing] [--key-id gc-2026-11]
              sign         --manifest <version.json> [--key .signing/gc-signing.pem] [--out <file>]
              status       --update <.GC/update> [--json]

            退出码：0 成功 / 2 验签失败（拒绝） / 3 参数或申请错误 / 5 包校验失败 / 8 已回滚
            """);
    }

    // ----- 参数 -----

    private static Dictionary<string, string> Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // A bare word without -- becomes a flag set to "1", so "dry-run" and "--dry-run" mean
            // the same.
            if (!a.StartsWith("--", StringComparison.Ordinal))
            {
                map[a] = "1";
                continue;
            }

            string key = a[2..];
            int eq = key.IndexOf('=');
            // For "--timeout=60" the key is "timeout" and the value "60"; only the first '='
            // splits, and eq > 0 rejects an empty name such as "--=x".
            if (eq > 0)
            {
                map[key[..eq]] = key[(eq + 1)..];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                map[key] = args[++i];
            }
            else
            {
                // A trailing --option with no value becomes "1"; a repeated key keeps its last
                // value.
                map[key] = "1";
            }
        }

        return map;
    }

    private static string Option(Dictionary<string, string> opt, string key, string fallback)
        => opt.TryGetValue(key, out string? v) ? v : fallback;

    /// <summary>
    /// A missing or non-numeric value falls back, so "--timeout abc" gives the default.
    /// </summary>
    private static int Int(Dictionary<string, string> opt, string key, int fallback)
        => opt.TryGetValue(key, out string? v) && int.TryParse(v, out int n) ? n : fallback;

    /// <summary>
    /// True only for "1" or "true" in any case; "--json false" consumes "false" as the value and
    /// gives false, and "--json yes" is false too.
    /// </summary>
    private static bool Flag(Dictionary<string, string> opt, string key)
        => opt.TryGetValue(key, out string? v) && (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
}
