/*
 * Reads the first argument as a command name and dispatches it to a handler. The handlers apply an
 * update directory through Applier, check a manifest signature against the built-in keyring, check
 * a model directory before loading, create an ECDSA P-256 key pair, sign a manifest, or report the
 * stored update records. All remaining arguments are parsed once into a case-insensitive option
 * map, which each handler reads through Option, Int and Flag. Each handler's return value becomes
 * the process exit code. SavedogJson.Initialize runs before any command, including help.
 */
using GC.Services;

namespace GC.Savedog;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Sets UTF-8 so the Chinese messages print properly; any exception is ignored, so a
        // console that rejects the setting does not stop the program.
        try { System.Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
        SavedogJson.Initialize();

        // With no arguments, or a help token, usage is printed and the exit code is 0 rather than
        // the unknown-command code 3.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            Help();
            return 0;
        }

        // The command name is lower-cased so "APPLY" matches; option keys are already
        // case-insensitive through the map built by Parse.
        var command = args[0].ToLowerInvariant();
        var options = Parse(args.Skip(1).ToArray());

        return command switch
        {
            "apply" => Apply(options),
            "verify" => Verify(options),
            "verify-model" => VerifyModel(options),
            "keygen" => Keygen(options),
            "sign" => Sign(options),
            "status" => Status(options),
            "version" or "--version" => PrintVersion(),
            _ => Unknown(command),
        };
    }

    private static int Apply(Dictionary<string, string> a)
    {
        var update = Option(a, "update", "");
        if (string.IsNullOrWhiteSpace(update))
        {
            Console.Error.WriteLine("apply 需要 --update <.GC/update>");
            return 3;
        }

        // Logs go in a "logs" folder beside the update directory, so --update .GC/update logs to
        // .GC/logs; the update path itself is used only if GetDirectoryName returns null, as for a
        // root path.
        var abs = Path.GetFullPath(update);
        var logDir = Path.Combine(Path.GetDirectoryName(abs) ?? abs, "logs");
        var log = new Log(logDir);

        // The defaults are timeout 45 and wait-pid 0, and a signature is required. Any non-zero
        // --require-signature keeps it required, and a non-numeric value falls back to 1, so only
        // an explicit 0 turns it off.
        var opt = new ApplyOptions
        {
            UpdateDir = update,
            InstallDir = Option(a, "install", null),
            WaitPid = Int(a, "wait-pid", 0),
            TimeoutSeconds = Int(a, "timeout", 45),
            DryRun = Flag(a, "dry-run"),
            Force = Flag(a, "force"),
            RequireSignature = Int(a, "require-signature", 1) != 0,
        };

        var applier = new Applier(opt, log);
        var code = applier.Run();

        if (Flag(a, "json"))
        {
            if (opt.DryRun)
            {
                // dry-run 没有真实交接件，回一个检查结果
                var req = Json.Read<SavedogRequest>(Path.Combine(Path.GetFullPath(update), "apply-request.json"));
                Console.WriteLine(Json.Serialize(new SavedogState
                {
                    Status = code == 0 ? "checked" : "failed",
                    Version = req?.Version ?? "",
                    PackageName = req?.PackageName ?? "",
                    Verified = code == 0,
                    Message = code == 0 ? "校验全部通过（未安装，dry-run）" : "校验未通过（dry-run）",
                }));
            }
            else
            {
                // Outside dry-run, the JSON printed is state.json from the update directory, read
                // back after Run has finished.
                Console.WriteLine(Json.Serialize(Json.Read<SavedogState>(
                    Path.Combine(Path.GetFullPath(update), "state.json"))));
            }
        }
        return code;
    }

    /// <summary>
    /// 单独验（诊断用）：不动任何文件，只回答"这份清单可不可信"。
    /// 退出码：0 可信 / 2 不可信 / 3 参数错。
    /// </summary>
    private static int Verify(Dictionary<string, string> a)
    {
        var manifest = Option(a, "manifest", "");
        if (string.IsNullOrWhiteSpace(manifest) || !File.Exists(manifest))
        {
            Console.Error.WriteLine("verify 需要 --manifest <version.json>");
            return 3;
        }

        // Only a non-zero --require counts as true; the value is passed straight to
        // ManifestSignature.Verify, and the exit code comes from IsTrusted alone.
        var require = Int(a, "require", 1) != 0;
        var v = ManifestSignature.Verify(File.ReadAllText(manifest), require);

        if (Flag(a, "json"))
        {
            var report = new VerifyReport
            {
                Trust = v.Trust.ToString(),
                KeyId = v.KeyId,
                Error = v.Error,
            };
            // Every keyring entry is listed with its fingerprint in both output modes, so the
            // report shows which keys were accepted alongside the verdict.
            foreach (var k in SignatureKeyring.Keys)
            {
                report.TrustedKeys.Add(new TrustedKey
                {
                    KeyId = k.KeyId,
                    Fingerprint = ManifestSignature.PublicKeyFingerprint(k.PublicKeyBase64),
                });
            }
            Console.WriteLine(Json.Serialize(report));
        }
        else
        {
            Console.WriteLine($"信任状态: {v.Trust}");
            if (v.KeyId != null) Console.WriteLine("密钥: " + v.KeyId);
            if (v.Error != null) Console.WriteLine("说明: " + v.Error);
            foreach (var k in SignatureKeyring.Keys)
            {
                Console.WriteLine($"受信任公钥: {k.KeyId} ({ManifestSignature.PublicKeyFingerprint(k.PublicKeyBase64)})");
            }
        }

        return v.IsTrusted ? 0 : 2;
    }

    /// <summary>
    /// 模型加载前的完整性核验。
    /// 退出码：0 持有 / 2 拒绝加载 / 3 参数错。
    /// </summary>
    private static int VerifyModel(Dictionary<string, string> a)
    {
        var dir = Option(a, "dir", "");
        var id = Option(a, "id", "");
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(id))
        {
            Console.Error.WriteLine("verify-model 需要 --dir <model 目录> --id <模型 id>");
            return 3;
        }

        // The directory is made absolute before checking; any result that is not Ok returns 2,
        // whether or not a record was present.
        var r = ModelIntegrity.VerifyForLoad(Path.GetFullPath(dir), id);
        if (Flag(a, "json"))
        {
            Console.WriteLine(Json.Serialize(new VerifyModelReport { Ok = r.Ok, Present = r.Present, Message = r.Message }));
        }
        else
        {
            Console.WriteLine((r.Ok ? "OK" : "FAIL") + $" 记录={(r.Present ? "有" : "无")} {r.Message}");
        }
        return r.Ok ? 0 : 2;
    }

    /// <summary>
    /// 生成发行签名密钥对，私钥和公钥写进 --out 目录。
    /// </summary>
    private static int Keygen(Dictionary<string, string> a)
    {
        // Without --out and --key-id, the defaults shown here are used. CreateDirectory does
        // nothing if the folder exists, and both key files are overwritten without warning.
        var outDir = Option(a, "out", ".signing");
        var keyId = Option(a, "key-id", "gc-2026-12");
        Directory.CreateDirectory(outDir);

        using var ec = System.Security.Cryptography.ECDsa.Create(
            System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var privPath = Path.Combine(outDir, "gc-signing.pem");
        var pubPath = Path.Combine(outDir, "gc-signing.pub");
        // The private key is written as PKCS#8 PEM; the public key is exported as Base64 and
        // printed with its fingerprint and a ready-made keyring entry line.
        File.WriteAllText(privPath, ec.ExportPkcs8PrivateKeyPem());
        var pub = ManifestSignature.ExportPublicKeyBase64(ec);
        File.WriteAllText(pubPath, pub + "\n");

        Console.WriteLine("已生成 ECDSA P-256 密钥对：");
        Console.WriteLine("  私钥（绝不要提交）: " + privPath);
        Console.WriteLine("  公钥（写进源码）  : " + pubPath);
        Console.WriteLine("  keyId             : " + keyId);
        Console.WriteLine("  公钥 Base64       : " + pub);
        Console.WriteLine("  公钥指纹          : " + ManifestSignature.PublicKeyFingerprint(pub));
        Console.WriteLine();
        Console.WriteLine("把下面一行加进 GC/src/Security/SignatureKeyring.cs 的 Keys 列表：");
        Console.WriteLine($"  new KeyEntry(\"{keyId}\", \"{pub}\"),");
        return 0;
    }

    /// <summary>签名一份 version.json（在标准规范文本上签）。</summary>
    private static int Sign(Dictionary<string, string> a)
    {
        var manifest = Option(a, "manifest", "");
        var keyPath = Option(a, "key", ".signing/gc-signing.pem");
        // The key id comes from --key-id first, then the GC_SIGNING_KEY_ID environment variable,
        // then the built-in default.
        var keyId = Option(a, "key-id", Environment.GetEnvironmentVariable("GC_SIGNING_KEY_ID") ?? "gc-2026-12");
        if (string.IsNullOrWhiteSpace(manifest) || !File.Exists(manifest))
        {
            Console.Error.WriteLine("sign 需要 --manifest <version.json>");
            return 3;
        }

        // A null result ends the command with exit code 4 before the manifest is touched; the
        // using declaration disposes the loaded key when the method returns.
        using var ec = ManifestSignature.TryLoadPrivateKey(keyPath);
        if (ec == null)
        {
            Console.Error.WriteLine("找不到可用的签名私钥: " + Path.GetFullPath(keyPath));
            return 4;
        }
        var signed = ManifestSignature.SignDocument(File.ReadAllText(manifest), ec, keyId);
        // Without --out, the signed text replaces the input manifest in place.
        var output = Option(a, "out", manifest);
        File.WriteAllText(output, signed);
        // The written text is verified again with a signature required, so a result other than
        // TrustedSigned returns 5 even though the file has already been written.
        var verdict = ManifestSignature.Verify(signed, require: true);
        Console.WriteLine($"已签名: {output}（{verdict.Trust}）");
        return verdict.Trust == ManifestTrust.TrustedSigned ? 0 : 5;
    }

    private static int Status(Dictionary<string, string> a)
    {
        // Each of the three records may be null and is then printed as absent; the command returns
        // 0 in every case.
        var update = Path.GetFullPath(Option(a, "update", ".GC/update"));
        var state = Json.Read<SavedogState>(Path.Combine(update, "state.json"));
        var lastGood = Json.Read<LastGoodVersion>(Path.Combine(update, "last-good.json"));
        var health = StartupHealth.Read(update);

        if (Flag(a, "json"))
        {
            Console.WriteLine(Json.Serialize(new StatusReport { State = state, LastGood = lastGood, Health = health }));
            return 0;
        }

        Console.WriteLine(state == null ? "没有更新记录" : $"最近更新: {state.Status} v{state.Version} -> {state.Message}（{state.At}）");
        Console.WriteLine(lastGood == null ? "上次成功版本: 未知" : $"上次成功版本: v{lastGood.Version}（{lastGood.PackageName}）");
        Console.WriteLine(health == null ? "健康标记: 无" : $"健康标记: v{health.Version} pid={health.Pid} ok={health.Ok}");
        return 0;
    }

    private static int PrintVersion()
    {
        Console.WriteLine("GC-SAVEDOG 1.0.0");
        Console.WriteLine("签名算法: ECDSA-P256-SHA256");
        return 0;
    }

    private static int Unknown(string command)
    {
        Console.Error.WriteLine("未知命令: " + command);
        Help();
        return 3;
    }

    private static void Help()
    {
        Console.WriteLine(
@"GC-SAVEDOG —— 启动器更新守护进程

  apply        --update <.GC/update> [--install <dir>] [--wait-pid N]
               [--timeout 45] [--dry-run] [--force] [--json]
  verify       --manifest <version.json> [--require 1] [--json]
  verify-model --dir <model/ID> --id <ID> [--json]
  keygen       [--out .signing] [--key-id gc-2026-11]
  sign         --manifest <version.json> [--key .signing/gc-signing.pem] [--out <file>]
  status       --update <.GC/update> [--json]

退出码：0 成功 / 2 验签失败（拒绝） / 3 参数或申请错误 / 5 包校验失败 / 8 已回滚");
    }

    /// <summary>
    /// "--timeout=30" and "--timeout 30" both store timeout=30, while "--force --json" stores "1"
    /// for each. A token that does not start with "--" becomes a switch under its own name. A later
    /// duplicate overwrites an earlier one. A value starting with "--" can only be passed in the
    /// "=" form, because a following "--" token is taken as the next key.
    /// </summary>
    private static Dictionary<string, string> Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                map[token] = "1";
                continue;
            }

            var body = token[2..];
            var eq = body.IndexOf('=');
            if (eq > 0)
            {
                map[body[..eq]] = body[(eq + 1)..];
                continue;
            }

            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                map[body] = args[++i];
            else
                map[body] = "1"; // 开关
        }
        return map;
    }

    /// <summary>
    /// The fallback may be null, as it is for --install, so callers must expect a null return.
    /// </summary>
    private static string Option(Dictionary<string, string> a, string key, string? fallback) =>
        a.TryGetValue(key, out var value) ? value : fallback!;

    /// <summary>
    /// A missing or non-integer value gives the fallback, so "--timeout abc" yields 45.
    /// </summary>
    private static int Int(Dictionary<string, string> a, string key, int fallback) =>
        a.TryGetValue(key, out var value) && int.TryParse(value, out var n) ? n : fallback;

    /// <summary>
    /// Only "1" or "true" in any case count as set. Because Parse takes the next token as a value,
    /// "--force yes" or "--dry-run x" reads as false.
    /// </summary>
    private static bool Flag(Dictionary<string, string> a, string key) =>
        a.TryGetValue(key, out var value) && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
}
