/*
 * Keeps user accounts in memory, keyed by lowercased username, and stores each one as a pw.yaml
 * file in its own folder under the home root's user directory. The constructor loads those files,
 * moves any flat per-user yaml files into folders, and then restores the signed-in user from
 * user.yaml. Registration needs a one-use arithmetic captcha. Passwords are hashed with PBKDF2,
 * and records still using the old single SHA-512 hash are rehashed on their next login. Sign-in
 * rewards, point changes and theme-color purchases each change a shared UserRecord under the
 * instance lock, then write it back with SaveUser.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace GC.UI.Server;

public sealed class UserService
{
    private readonly string _userDir;
    private readonly string _sessionFile;
    /// <summary>
    /// Holds the lowercased dictionary key of the restored or last-saved session user, or null
    /// after ClearSession.
    /// </summary>
    private string? _restoredUser;

    public const string DefaultThemeColor = "4A90D9";
    public const int PresetColorCost = 50;
    public const int CustomColorCost = 150;
    /// <summary>
    /// Multiplies the last theme payment when a refund is due. For example, 50 paid gives
    /// Math.Floor(50 * 0.8) = 40 back.
    /// </summary>
    public const double RefundRate = 0.8;
    /// <summary>改色后的退款窗口（保存后 1 小时内可退还 80%）。</summary>
    public static readonly TimeSpan RefundWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// The default color also appears in this list, but ThemeCost checks for the default first, so
    /// it still costs 0.
    /// </summary>
    private static readonly string[] PresetColors =
    {
        "4A90D9", "E74C3C", "27AE60", "9B59B6",
        "F39C12", "1ABC9C", "E91E63", "2C3E50",
    };

    public readonly ConcurrentDictionary<string, UserRecord> _users = new();
    /// <summary>
    /// Maps a random hex captcha id to its expected answer and UTC expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Value, DateTime Expires)> _captchas = new();

    public UserService(string homeRoot)
    {
        _userDir = Path.Combine(homeRoot, "user");
        _sessionFile = Path.Combine(_userDir, "user.yaml");
        Directory.CreateDirectory(_userDir);
        // LoadSession must run after LoadAll, because it restores a session user only if that user
        // is already in _users.
        LoadAll();
        LoadSession();
    }

    private void LoadAll()
    {
        // First pass reads the folder layout, one directory per user containing pw.yaml. Any
        // unreadable entry is skipped without stopping the load.
        foreach (var dir in Directory.GetDirectories(_userDir))
        {
            try
            {
                var pwPath = Path.Combine(dir, "pw.yaml");
                if (!File.Exists(pwPath)) continue;

                var name = Path.GetFileName(dir);
                var rec = DeserializeUser(name, File.ReadAllText(pwPath));
                if (rec != null)
                    _users[rec.Username.ToLowerInvariant()] = rec;
            }
            catch
            {
                // ignore
            }
        }

        // Second pass takes flat <name>.yaml files, skipping the session file. A flat record
        // replaces any same-keyed entry from the first pass and is written into its folder. The
        // flat file is deleted only if that write succeeded, so a failed save leaves it to be
        // tried again on the next start.
        foreach (var file in Directory.GetFiles(_userDir, "*.yaml"))
        {
            if (string.Equals(file, _sessionFile, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var rec = DeserializeUser(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
                if (rec == null) continue;
                _users[rec.Username.ToLowerInvariant()] = rec;
                if (SaveUser(rec))
                    File.Delete(file);
            }
            catch
            {
                // ignore
            }
        }
    }

    private static UserRecord? DeserializeUser(string fallbackName, string yaml)
    {
        // Reads simple "key: value" lines. Splitting at the first colon only keeps any colons
        // inside the value, and unknown keys or lines without a colon are ignored.
        var lines = yaml.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string? username = null, hash = null, salt = null, theme = null;
        int points = 0, consecutive = 0, paid = 0;
        DateTime? signIn = null, paidAt = null;
        foreach (var line in lines)
        {
            var kv = line.Split(':', 2);
            if (kv.Length != 2) continue;
            var key = kv[0].Trim();
            var value = kv[1].Trim();
            switch (key)
            {
                case "username": username = value; break;
                case "pw_hash": hash = value; break;
                case "pw_salt": salt = value; break;
                case "points": int.TryParse(value, out var p); points = p; break;
                case "last_sign_in":
                    if (DateTime.TryParse(value, out var ls)) signIn = ls;
                    break;
                case "consecutive_days": int.TryParse(value, out var cd); consecutive = cd; break;
                case "theme_color": theme = value; break;
                case "theme_paid": int.TryParse(value, out var tp); paid = tp; break;
                case "theme_paid_at":
                    // RoundtripKind keeps the UTC kind of the "o"-formatted timestamp that
                    // SaveUser writes, so refund-window arithmetic against DateTime.UtcNow stays
                    // consistent.
                    if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var tpa)) paidAt = tpa;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(username))
            username = fallbackName;

        // A record without both pw_hash and pw_salt is dropped as null. A blank theme falls back
        // to DefaultThemeColor.
        return hash == null || salt == null
            ? null
            : new UserRecord(
                username,
                hash,
                salt,
                points,
                signIn,
                consecutive,
                string.IsNullOrWhiteSpace(theme) ? DefaultThemeColor : theme,
                paid,
                paidAt);
    }

    /// <summary>写入 pw.yaml；失败时返回 false。</summary>
    private bool SaveUser(UserRecord rec)
    {
        try
        {
            var dir = Path.Combine(_userDir, SafeDirName(rec.Username));
            Directory.CreateDirectory(dir);
            // Writes the same keys that DeserializeUser reads. A null LastSignIn or ThemePaidAt
            // becomes an empty value, which parses back to null.
            var text = new System.Text.StringBuilder()
                .AppendLine($"username: {rec.Username}")
                .AppendLine($"pw_hash: {rec.PwHash}")
                .AppendLine($"pw_salt: {rec.PwSalt}")
                .AppendLine($"points: {rec.Points}")
                .AppendLine($"last_sign_in: {rec.LastSignIn:yyyy-MM-dd}")
                .AppendLine($"consecutive_days: {rec.ConsecutiveDays}")
                .AppendLine($"theme_color: {rec.ThemeColor ?? DefaultThemeColor}")
                .AppendLine($"theme_paid: {rec.ThemePaid}")
                .AppendLine($"theme_paid_at: {rec.ThemePaidAt?.ToString("o")}")
                .ToString();
            File.WriteAllText(Path.Combine(dir, "pw.yaml"), text);
            return true;
        }
        catch
        {
            // ignore — login data will still be in memory until the next successful save
            return false;
        }
    }

    private static string SafeDirName(string username)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces invalid file-name characters and every '.' with '_', so "a.b" becomes "a_b". An
        // all-blank result becomes "_".
        var chars = username.Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray();
        var clean = new string(chars).Trim();
        return string.IsNullOrEmpty(clean) ? "_" : clean;
    }

    private void LoadSession()
    {
        try
        {
            if (!File.Exists(_sessionFile)) return;
            foreach (var line in File.ReadAllLines(_sessionFile))
            {
                var kv = line.Split(':', 2);
                // Only the username line matters here. If several lines match, the last one naming
                // a known user wins.
                if (kv.Length != 2 || kv[0].Trim() != "username") continue;
                var u = kv[1].Trim();
                if (!string.IsNullOrEmpty(u) && _users.ContainsKey(u.ToLowerInvariant()))
                    _restoredUser = u.ToLowerInvariant();
            }
        }
        catch
        {
            // ignore bad session file
        }
    }

    public void SaveSession(string username, string token)
    {
        try
        {
            // The in-memory session is set before the file write, so it still takes effect if
            // persisting the file fails.
            _restoredUser = username.ToLowerInvariant();
            Directory.CreateDirectory(_userDir);
            File.WriteAllText(_sessionFile,
                $"username: {username}\n" +
                $"session_token: {token}\n");
        }
        catch
        {
            // ignore persistence errors
        }
    }

    public void ClearSession()
    {
        _restoredUser = null;
        try
        {
            if (File.Exists(_sessionFile))
                File.Delete(_sessionFile);
        }
        catch
        {
            // ignore
        }
    }

    public string? RestoredUser => _restoredUser;

    public (string Id, string Question) IssueCaptcha()
    {
        var now = DateTime.UtcNow;
        // Expired entries are pruned only once more than 128 captchas are stored, and unexpired
        // ones are always kept.
        if (_captchas.Count > 128)
        {
            foreach (var kv in _captchas)
                if (kv.Value.Expires < now)
                    _captchas.TryRemove(kv.Key, out _);
        }

        var a = RandomNumberGenerator.GetInt32(2, 10);
        var b = RandomNumberGenerator.GetInt32(2, 10);
        var add = RandomNumberGenerator.GetInt32(0, 2) == 0;
        // Operands are 2–9. Subtraction is always larger minus smaller, so the answer is never
        // negative. For example, a=3, b=7 gives "7 - 3 = ?" with answer 4, and addition gives at
        // most 18.
        var answer = add ? a + b : Math.Max(a, b) - Math.Min(a, b);

        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        _captchas[id] = (answer, now.AddMinutes(5));

        var question = add ? $"{a} + {b} = ?" : $"{Math.Max(a, b)} - {Math.Min(a, b)} = ?";
        return (id, question);
    }

    public bool VerifyCaptcha(string? id, string answer, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(answer))
        {
            error = "请先完成人机验证";
            return false;
        }
        // TryRemove consumes the captcha before expiry and answer are checked, so each id works
        // once, even after a wrong answer.
        if (!_captchas.TryRemove(id, out var stored))
        {
            error = "验证码已失效，请重新获取";
            return false;
        }
        if (stored.Expires < DateTime.UtcNow)
        {
            error = "验证码已过期，请重新获取";
            return false;
        }
        if (!int.TryParse(answer.Trim(), out var given) || given != stored.Value)
        {
            error = "验证码答案错误";
            return false;
        }
        return true;
    }

    public bool Register(string username, string password, string? captchaId, string captcha, out string error)
    {
        // The captcha is checked first, so it is used up even when the username or password is
        // rejected afterwards.
        if (!VerifyCaptcha(captchaId, captcha, out error))
            return false;
        if (string.IsNullOrWhiteSpace(username) || username.Length > 20)
        {
            error = "用户名需为 1–20 个字符";
            return false;
        }
        if (username.Any(char.IsWhiteSpace))
        {
            error = "用户名不能包含空格";
            return false;
        }
        // 不同的名字也可能落到同一个目录（如 a.b 与 a_b），那会覆盖对方的 pw.yaml。
        if (_users.ContainsKey(username.Trim().ToLowerInvariant())
            || _users.Values.Any(u => string.Equals(SafeDirName(u.Username), SafeDirName(username.Trim()), StringComparison.OrdinalIgnoreCase)))
        {
            error = "用户名已存在，请换一个";
            return false;
        }
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
        {
            error = "密码至少 6 位";
            return false;
        }

        var sname = username.Trim();
        var salt = GenerateSalt();
        var rec = new UserRecord(
            sname,
            HashPassword(password, salt),
            salt,
            0,
            null,
            0,
            DefaultThemeColor);
        // The key and the saved folder both come from the trimmed name. A failed SaveUser still
        // leaves the account usable in memory.
        _users[sname.ToLowerInvariant()] = rec;
        SaveUser(rec);
        return true;
    }

    public bool Login(string username, string password, out string error, out UserRecord? record)
    {
        error = "";
        record = null;
        if (!_users.TryGetValue(username.Trim().ToLowerInvariant(), out var rec))
        {
            error = "用户名或密码错误";
            return false;
        }
        var hash = HashPassword(password, rec.PwSalt);
        // Login is accepted if either the current PBKDF2 hash or the old SHA-512 hash matches the
        // stored value.
        if (hash != rec.PwHash && LegacyHashPassword(password, rec.PwSalt) != rec.PwHash)
        {
            error = "用户名或密码错误";
            return false;
        }
        // Reaching here with a mismatch means only the old hash matched.
        if (hash != rec.PwHash)
        {
            // 旧记录（单次 SHA-512）登录成功后换成慢哈希存回。
            rec.PwHash = hash;
            SaveUser(rec);
        }
        record = rec;
        return true;
    }

    public bool TryGetUser(string username, out UserRecord? record)
    {
        return _users.TryGetValue(username.Trim().ToLowerInvariant(), out record);
    }

    public UserRecord? GetFirstUser()
    {
        // ConcurrentDictionary gives no defined enumeration order, so which record comes back is
        // not fixed. The result is null when there are no users.
        return _users.Values.FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool UpdatePoints(string username, int deltaPoints, out string error)
    {
        error = "";
        if (!_users.TryGetValue(username.Trim().ToLowerInvariant(), out var rec))
        {
            error = "用户不存在";
            return false;
        }
        // The total is clamped at zero. For example, 30 points with a delta of -50 ends at 0, not
        // -20.
        rec.Points = Math.Max(0, rec.Points + deltaPoints);
        SaveUser(rec);
        return true;
    }

    /// <summary>每月签到循环总天数（第 30 天奖最高，第 31 天起从第一天开始）。</summary>
    public const int SignInCycleDays = 30;

    public static int GetSignInReward(int cycleDay)
    {
        // Days below 1 count as day 1. Days past 30 wrap, for example 31 → ((30 % 30) + 1) = 1.
        if (cycleDay < 1) cycleDay = 1;
        if (cycleDay > SignInCycleDays)
            cycleDay = ((cycleDay - 1) % SignInCycleDays) + 1;

        // Named milestone days come before the range arms. For example, day 7 gives 30, day 8
        // falls in <= 13 and gives 15, and day 29 reaches the default arm and gives 40.
        return cycleDay switch
        {
            1 => 10,
            7 => 30,
            14 => 40,
            21 => 50,
            28 => 60,
            30 => 100,
            <= 6 => 10,
            <= 13 => 15,
            <= 20 => 20,
            <= 27 => 25,
            _ => 40,
        };
    }

    /// <summary>返回本月循环内第几天（1–30）。</summary>
    public static int CycleDay(int consecutiveDays)
    {
        if (consecutiveDays < 1) return 1;
        // Maps a streak onto the 30-day cycle. For example, 30 → 30 and 61 → (60 % 30) + 1 = 1.
        return ((consecutiveDays - 1) % SignInCycleDays) + 1;
    }

    // 同一时刻只处理一个积分改动：并发的签到不会重复发奖，积分改动也不会互相覆盖。
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool UpdateSignIn(string username, out string error, out int reward)
    {
        error = "";
        reward = 0;
        if (!_users.TryGetValue(username.Trim().ToLowerInvariant(), out var rec))
        {
            error = "用户不存在";
            return false;
        }

        // Days are counted by UTC calendar date, not 24-hour spans.
        var today = DateTime.UtcNow.Date;
        if (rec.LastSignIn is { } last)
        {
            var gap = (today - last.Date).Days;
            if (gap == 0)
            {
                error = "今日已签到";
                return false;
            }

            // A gap of exactly one day extends the streak. Any other gap, including a negative one
            // from a future-dated last sign-in, restarts it at 1.
            rec.ConsecutiveDays = gap == 1 ? rec.ConsecutiveDays + 1 : 1;
        }
        else
        {
            rec.ConsecutiveDays = 1;
        }

        rec.LastSignIn = today;
        reward = GetSignInReward(CycleDay(rec.ConsecutiveDays));
        rec.Points += reward;
        SaveUser(rec);
        return true;
    }

    // ---- Theme color -------------------------------------------------------

    /// <summary>积分成本：默认色 0；预设色 50；自定义色 150。</summary>
    public static int ThemeCost(string? hex)
    {
        var norm = NormalizeHex(hex);
        // -1 marks input that NormalizeHex rejected.
        if (string.IsNullOrEmpty(norm)) return -1;
        if (string.Equals(norm, DefaultThemeColor, StringComparison.OrdinalIgnoreCase)) return 0;
        return PresetColors.Contains(norm, StringComparer.OrdinalIgnoreCase)
            ? PresetColorCost
            : CustomColorCost;
    }

    public static string NormalizeHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return "";
        // Accepts "#4a90d9", "0x4a90d9" or "4a90d9", all returned as "4A90D9". Anything that is
        // not exactly six hex digits returns "".
        var s = hex.Trim().TrimStart('#');
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (s.Length != 6) return "";
        return s.All(Uri.IsHexDigit) ? s.ToUpperInvariant() : "";
    }

    /// <summary>
    /// 改色：先从历史付费金额退 80%（仅改为其他颜色时），再按目标色扣费。
    /// 同色保存不产生新费用。
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool ChangeThemeColor(string username, string? colorHex, out string error, out int refunded)
    {
        error = "";
        refunded = 0;
        if (!_users.TryGetValue(username.Trim().ToLowerInvariant(), out var rec))
        {
            error = "用户不存在";
            return false;
        }

        var newColor = NormalizeHex(colorHex);
        if (string.IsNullOrEmpty(newColor))
        {
            error = "颜色格式应为 #RRGGBB";
            return false;
        }

        var cost = ThemeCost(newColor);
        if (cost < 0)
        {
            error = "颜色格式应为 #RRGGBB";
            return false;
        }

        // The stored color is normalized too, so case or a '#' prefix in the saved value doesn't
        // stop the same-color check.
        var current = NormalizeHex(rec.ThemeColor);
        if (string.Equals(current, newColor, StringComparison.OrdinalIgnoreCase))
        {
            error = "当前已经是这个颜色";
            return false;
        }

        var effective = rec.Points;
        // A refund applies only while the last paid change is within RefundWindow. For example,
        // ThemePaid 50 refunds 40, so a user with 20 points can afford a 50-point preset (20 + 40
        // = 60, leaving 10).
        if (rec.ThemePaid > 0 && rec.ThemePaidAt.HasValue
            && DateTime.UtcNow - rec.ThemePaidAt.Value <= RefundWindow)
        {
            refunded = (int)Math.Floor(rec.ThemePaid * RefundRate);
            effective += refunded;
        }

        if (effective < cost)
        {
            error = refunded > 0
                ? $"积分不足（含可退 {refunded}，需 {cost}）"
                : $"积分不足，需要 {cost} 积分";
            return false;
        }

        // The refund and the new cost are settled together. Nothing is changed when the check
        // above fails.
        rec.Points = effective - cost;
        rec.ThemeColor = newColor;
        rec.ThemePaid = cost;
        // A free change to the default clears ThemePaidAt, and ThemePaid becomes 0, so no refund
        // remains for the previous purchase.
        rec.ThemePaidAt = cost > 0 ? DateTime.UtcNow : null;
        SaveUser(rec);
        return true;
    }

    /// <summary>距离退款窗口截止的剩余时间；无可退或已过期时返回 null。</summary>
    public static TimeSpan? RefundRemaining(UserRecord rec)
    {
        if (rec.ThemePaid <= 0 || rec.ThemePaidAt is null) return null;
        // For example, a payment made 20 minutes ago leaves 40 minutes. Zero or a negative span
        // returns null.
        var left = RefundWindow - (DateTime.UtcNow - rec.ThemePaidAt.Value);
        return left > TimeSpan.Zero ? left : null;
    }

    // ---- Password ----------------------------------------------------------
    private static string GenerateSalt()
    {
        // Sixteen random bytes, stored as Base64. HashPassword uses the UTF-8 bytes of that Base64
        // text as the PBKDF2 salt.
        var bytes = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>PBKDF2-SHA512，迭代足够多，拿到 pw.yaml 也难以离线暴力破解。</summary>
    private static string HashPassword(string password, string salt)
        => Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            password, System.Text.Encoding.UTF8.GetBytes(salt), 210_000, HashAlgorithmName.SHA512, 64));

    /// <summary>旧版 pw.yaml 的单次加盐 SHA-512，只用来认出旧记录。</summary>
    private static string LegacyHashPassword(string password, string salt)
    {
        using var sha = SHA512.Create();
        // The old format hashed password, a colon, and the salt text in one SHA-512 pass.
        var bytes = System.Text.Encoding.UTF8.GetBytes(password + ":" + salt);
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }
}

/// <summary>
/// One account's login, points, sign-in streak and theme-purchase state. It is shared by reference
/// from UserService's dictionary and changed in place.
/// </summary>
public class UserRecord
{
    public string Username { get; init; } = "";
    /// <summary>
    /// Settable so Login can replace an old hash with a PBKDF2 one. Username and PwSalt are fixed
    /// after construction.
    /// </summary>
    public string PwHash { get; set; } = "";
    public string PwSalt { get; init; } = "";
    public int Points { get; set; }
    public DateTime? LastSignIn { get; set; }
    public int ConsecutiveDays { get; set; }
    /// <summary>登录用户专属标题色 #RRGGBB。</summary>
    public string? ThemeColor { get; set; }
    /// <summary>最近一次付费金额；保存后 1 小时内可退 80%。</summary>
    public int ThemePaid { get; set; }
    public DateTime? ThemePaidAt { get; set; }

    /// <summary>
    /// Theme arguments are optional, so a new account starts with no paid theme and no refund
    /// window.
    /// </summary>
    public UserRecord(
        string username,
        string pwHash,
        string pwSalt,
        int points,
        DateTime? lastSignIn,
        int consecutiveDays,
        string? themeColor = null,
        int themePaid = 0,
        DateTime? themePaidAt = null)
    {
        Username = username;
        PwHash = pwHash;
        PwSalt = pwSalt;
        Points = points;
        LastSignIn = lastSignIn;
        ConsecutiveDays = consecutiveDays;
        ThemeColor = themeColor;
        ThemePaid = themePaid;
        ThemePaidAt = themePaidAt;
    }
}
