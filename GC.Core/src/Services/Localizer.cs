/*
 * Holds the launcher's UI strings for one active language at a time. L.I loads that language's
 * JSON table from the app assets, fills missing entries from the Simplified Chinese table, and
 * answers lookups through its indexer. Switching language swaps the table, raises change
 * notifications for indexer and Language bindings, refreshes each LocalizedString still alive,
 * then fires LanguageChanged. LocExtension binds XAML to a LocalizedString made by For, so the
 * text follows every switch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace GC.Services;

/// <summary>
/// 启动器自己的界面文字（语言是【启动器】的属性）。
/// 简中原文当键（JSON 里的中文就是键），英文取同键的英文值，没有就回退简中、再退回键本身。
/// 模型作者继续用各自的工具链做界面，本服务只管启动器外壳 + 模型类型与标签这几句。
/// </summary>
public sealed class L : INotifyPropertyChanged
{
    public static readonly (string Code, string Name)[] Supported =
    {
        ("zh-CN", "简体中文"),
        ("en", "English"),
    };

    public static L I => _instance;
    private static readonly L _instance = new();

    public string Language { get; private set; } = "zh-CN";

    private Dictionary<string, string> _map =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Weak references let bindings that go away be collected; dead entries are pruned only when a
    /// language load runs.
    /// </summary>
    private readonly List<WeakReference<LocalizedString>> _watchers = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? LanguageChanged;

    /// <summary>启动时决定语言：auto = 跟随系统，以 en 开头的代码用英文，其余锁定简中。</summary>
    public void Initialize(string preference)
    {
        var code = Resolve(preference);
        // force makes the first load send notifications even though the resolved code may equal
        // the initial zh-CN.
        LoadLanguage(code, force: true);
    }

    /// <summary>
    /// Maps any preference onto a supported code. Empty or "auto" follows the OS UI culture, so a
    /// zh system gives zh-CN and any other gives en. Otherwise only the en prefix is checked:
    /// "en-US" gives en, while "fr" gives zh-CN.
    /// </summary>
    public static string Resolve(string pref)
    {
        if (string.IsNullOrWhiteSpace(pref) || pref.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // 跟随系统：系统是中文才用简中，其余一律英文。
            var two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return two.Equals("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en";
        }
        return pref.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh-CN";
    }

    public void SetLanguage(string code)
    {
        code = Resolve(code);
        if (code == Language) return;
        LoadLanguage(code, force: false);
    }

    private void LoadLanguage(string code, bool force)
    {
        // A missing or unreadable table for the code falls back to the en table, then to an empty
        // one, so _map is never left null.
        var dict = ReadTable(code) ?? ReadTable("en") ?? new();
        // 简中作兜底：缺失的词条用简中补上（而不是直接显示键）。
        if (code != "zh-CN")
        {
            var fallback = ReadTable("zh-CN") ?? new();
            foreach (var kv in fallback)
                if (!dict.ContainsKey(kv.Key)) dict[kv.Key] = kv.Value;
        }
        _map = dict;

        if (!force && code == Language) return;
        Language = code;

        // "Item[]" is the name that indexer bindings listen on, so every binding to this[key]
        // re-reads its text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));

        _watchers.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in _watchers)
            if (w.TryGetTarget(out var ls)) ls.Refresh();

        LanguageChanged?.Invoke();
    }

    private static Dictionary<string, string>? ReadTable(string code)
    {
        // Any failure, a missing asset or malformed JSON alike, yields null, which LoadLanguage
        // treats as an absent table.
        try
        {
            // 直接用标准资源加载器：后端在任何 UI 线程（和 AssetLoader 的定位器）之前就要读词条表。
            using var s = new StandardAssetLoader().Open(new Uri($"avares://GC.Core/Assets/i18n/{code}.json"));
            using var r = new StreamReader(s);
            // 允许 // 注释和尾随逗号：词条表是人改的，别让一个标点毁掉整张表。
            return JsonSerializer.Deserialize<Dictionary<string, string>>(r.ReadToEnd(),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch { return null; }
    }

    public string this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key)) return "";
            return _map.TryGetValue(key, out var v) ? v : key;
        }
    }

    public string F(string key, params object[] args)
    {
        var fmt = this[key];
        // When a translation's placeholders don't match args, such as "{1}" with a single
        // argument, the unformatted string is returned instead of an exception.
        try { return string.Format(fmt, args); } catch (FormatException) { return fmt; }
    }

    /// <summary>造一个可活的绑定目标：语言切换时它会自己刷新。</summary>
    public LocalizedString For(string key)
    {
        var ls = new LocalizedString(key);
        _watchers.Add(new WeakReference<LocalizedString>(ls));
        return ls;
    }

    /// <summary>
    /// 挑一个本地化名称（manifest 里的 { zh-CN, en } 字典）。当前语言优先，
    /// 其次英文、再简中，最后退到 fallback——模型没翻译的名称不会空着。
    /// </summary>
    public string Pick(Dictionary<string, string>? dict, string fallback)
    {
        // Example: with Language en and { zh-CN: "A", en: " " }, the blank en value is skipped and
        // the second check doesn't apply because Language is en. The zh-CN check then returns "A".
        if (dict is null || dict.Count == 0) return fallback;
        if (dict.TryGetValue(Language, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        if (Language != "en" && dict.TryGetValue("en", out v) && !string.IsNullOrWhiteSpace(v)) return v;
        if (dict.TryGetValue("zh-CN", out v) && !string.IsNullOrWhiteSpace(v)) return v;
        foreach (var any in dict.Values)
            if (!string.IsNullOrWhiteSpace(any)) return any;
        return fallback;
    }
}

/// <summary>绑定用的词条对象：语言一切换 Value 就变。</summary>
public sealed class LocalizedString : INotifyPropertyChanged
{
    public string Key { get; }
    public LocalizedString(string key) { Key = key; }
    public string Value => L.I[Key];
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
}

/// <summary>XAML 里写 {loc:Loc 键}：自动跟随语言切换。</summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension() { }
    public LocExtension(string key) { Key = key; }

    /// <summary>
    /// Each use creates a new LocalizedString. The binding keeps it alive, while L holds only a
    /// weak reference for refreshing it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding(nameof(LocalizedString.Value)) { Source = L.I.For(Key) };
}
