/*
 * Backs the settings page. It reads language, frame rate, memory, auto-update and model-source
 * values from the settings service, and writes each user change back through the generated
 * property-change hooks. The _loading flag makes those hooks return early while Refresh or a
 * language switch fills in values, so loading never writes settings back. The display texts are
 * computed properties that update only when explicitly notified. Each source is wrapped in a
 * SettingsSourceViewModel, which saves its Enabled toggle itself and hands removal back to this
 * owner.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GC.Services;

namespace GC.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;

    public ObservableCollection<SettingsSourceViewModel> Sources { get; } =
        new ObservableCollection<SettingsSourceViewModel>();

    public ObservableCollection<LanguageOption> Languages { get; } =
        new ObservableCollection<LanguageOption>();

    /// <summary>渲染帧率档位。</summary>
    public int[] FrameRates { get; } = { 24, 30, 60, 90, 120 };

    [ObservableProperty] private LanguageOption _selectedLanguage;
    /// <summary>
    /// These initial values last only until the constructor's Refresh loads the stored settings.
    /// </summary>
    [ObservableProperty] private int _selectedFps = 120;
    [ObservableProperty] private double _memoryValue = 2048;
    [ObservableProperty] private bool _memoryAuto = true;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _autoUpdate = true;

    /// <summary>
    /// While true, every On...Changed hook returns early, so assigning loaded values does not save
    /// or apply them again.
    /// </summary>
    private bool _loading = true;

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        // A language switch anywhere rebuilds the language list and re-raises all localized texts
        // here.
        L.I.LanguageChanged += OnLanguageChanged;
        Refresh();
        _loading = false;
    }

    public string UpdateSourceText => _services.Updates.Remote.DisplayName;

    public string LastCheckText
    {
        get
        {
            string iso = _services.Settings.Current.LastUpdateCheck;
            if (string.IsNullOrWhiteSpace(iso))
            {
                return L.I["update.never"];
            }
            // The stored value is parsed as a date. Text that does not parse is shown as it is
            // instead of being dropped.
            return DateTimeOffset.TryParse(iso, out DateTimeOffset when)
                ? when.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : iso;
        }
    }

    public string PendingText
    {
        get
        {
            string pending = _services.Settings.Current.PendingLauncherVersion;
            return string.IsNullOrWhiteSpace(pending) ? L.I["update.none"] : pending;
        }
    }

    [RelayCommand]
    private void OpenModelFolder()
    {
        Shell.OpenFolder(_services.Paths.ModelRoot);
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        Shell.OpenFolder(_services.Paths.DataRoot);
    }

    public string MemoryValueText
    {
        // Auto mode shows the memory service's budget. Manual mode shows the rounded slider value,
        // so 2047.6 becomes "2048 MB".
        get => MemoryAuto
            ? $"{L.I["set.memory.auto"]} ({_services.Memory.BudgetMb} MB)"
            : $"{(int)Math.Round(MemoryValue)} MB";
    }

    public string UsageText => _services.Memory.UsageText;

    public string ModelRoot => _services.Paths.ModelRoot;
    public string DataRoot => _services.Paths.DataRoot;

    /// <summary>运行平台显示文本。</summary>
    public string PlatformText => System.Runtime.InteropServices.RuntimeInformation.OSDescription
        + "  ·  " + System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier;

    /// <summary>版本显示文本。</summary>
    public string VersionText => "v1.0.0";

    public string MemoryHint => L.I["set.memory.hint"];

    [RelayCommand]
    private void ClearCache()
    {
        // A full collection plus finalizers runs before the memory refresh so that UsageText
        // reflects the freed memory.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        _services.Memory.Refresh();
        StatusMessage = L.I["set.cacheCleared"];
        OnPropertyChanged(nameof(UsageText));
    }

    [RelayCommand]
    private void ApplyMemory()
    {
        // Reapplies the current slider value to the memory service. Unlike the slider hook, it
        // does not write settings.
        _services.Memory.Apply((int)Math.Round(MemoryValue));
        StatusMessage = L.I["common.applied"];
        OnPropertyChanged(nameof(UsageText));
    }

    public void Refresh()
    {
        // Refresh sets the loading flag itself, so it can be called at any time without triggering
        // write-backs.
        _loading = true;
        BuildLanguages();
        var s = _services.Settings.Current;
        SelectedFps = s.RenderFps;
        MemoryValue = s.MemoryMb;
        MemoryAuto = s.MemoryAuto;
        AutoUpdate = s.AutoUpdateOnStartup;
        // Rows are rebuilt from the stored list, and the previous row objects are discarded.
        Sources.Clear();
        foreach (var m in s.Sources)
        {
            Sources.Add(new SettingsSourceViewModel(m, _services, this));
        }
        _loading = false;
        // These properties have no backing field, so the view sees new values only through these
        // notifications.
        OnPropertyChanged(nameof(UsageText));
        OnPropertyChanged(nameof(MemoryValueText));
        OnPropertyChanged(nameof(MemoryHint));
        OnPropertyChanged(nameof(ModelRoot));
        OnPropertyChanged(nameof(DataRoot));
        OnPropertyChanged(nameof(UpdateSourceText));
        OnPropertyChanged(nameof(LastCheckText));
        OnPropertyChanged(nameof(PendingText));
    }

    private void BuildLanguages()
    {
        string current = _services.Settings.Current.Language;
        Languages.Clear();
        // "auto" is always at index 0 and serves as the fallback selection.
        Languages.Add(new LanguageOption { Code = "auto", Label = L.I["set.language.auto"] });
        foreach ((string code, string label) in L.Supported)
        {
            Languages.Add(new LanguageOption { Code = code, Label = label });
        }
        // An unknown or empty stored code falls back to "auto".
        SelectedLanguage = Languages.FirstOrDefault(l => l.Code == current) ?? Languages[0];
    }

    private void OnLanguageChanged()
    {
        _loading = true;
        BuildLanguages();
        _loading = false;
        // Refresh rebuilds the list again and re-raises the localized texts, so labels appear in
        // the new language.
        Refresh();
    }

    partial void OnSelectedLanguageChanged(LanguageOption value)
    {
        // A null selection is ignored.
        if (_loading || value == null) return;
        // Saving comes before switching, so any rebuild that the switch triggers reads the new
        // code and keeps it selected.
        _services.Settings.Apply(s => s.Language = value.Code);
        L.I.SetLanguage(value.Code);
    }

    partial void OnSelectedFpsChanged(int value)
    {
        if (_loading) return;
        // The saved value is clamped to 12–120, so 150 would be stored as 120. Every entry in
        // FrameRates is already in range.
        _services.Settings.Apply(s => s.RenderFps = Math.Clamp(value, 12, 120));
    }

    partial void OnMemoryValueChanged(double value)
    {
        if (_loading) return;
        int mb = (int)Math.Round(value);
        // The new value is both persisted and applied to the memory service right away.
        _services.Settings.Apply(s => s.MemoryMb = mb);
        _services.Memory.Apply(mb);
        OnPropertyChanged(nameof(MemoryValueText));
        OnPropertyChanged(nameof(UsageText));
    }

    partial void OnMemoryAutoChanged(bool value)
    {
        if (_loading) return;
        _services.Settings.Apply(s => s.MemoryAuto = value);
        // The rounded slider value is passed along with the flag.
        _services.Memory.ApplyAuto(value, (int)Math.Round(MemoryValue));
        OnPropertyChanged(nameof(MemoryValueText));
        OnPropertyChanged(nameof(UsageText));
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        if (_loading) return;
        _services.Settings.Apply(s => s.AutoUpdateOnStartup = value);
    }

    internal void RemoveSource(SettingsSourceViewModel source)
    {
        // Built-in sources are never removed. CanRemove hides the action for them.
        if (source.Model.BuiltIn) return;
        // The settings list is changed and saved before the row goes away. Notify then lets other
        // listeners pick up the change.
        _services.Settings.Current.Sources.Remove(source.Model);
        _services.Settings.Save();
        Sources.Remove(source);
        _services.Settings.Notify();
    }
}

public class SettingsSourceViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly SettingsViewModel _owner;

    public GC.Models.ModelSource Model { get; }

    public SettingsSourceViewModel(GC.Models.ModelSource model, AppServices services,
        SettingsViewModel owner)
    {
        Model = model;
        _services = services;
        _owner = owner;
        // Removal goes through the owner so the stored list and the rows stay in step.
        RemoveCommand = new RelayCommand(() => _owner.RemoveSource(this));
    }

    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? Model.Id : Model.Name;
    public string UrlText => string.IsNullOrWhiteSpace(Model.Url) ? L.I["dl.noSource"] : Model.Url;
    public bool CanRemove => !Model.BuiltIn;

    public bool Enabled
    {
        get => Model.Enabled;
        set
        {
            // Setting the same value does nothing, so no needless save happens.
            if (Model.Enabled == value) return;
            Model.Enabled = value;
            // The model object is shared with the settings list, so saving here persists the
            // toggle. No Notify is raised, unlike RemoveSource.
            _services.Settings.Save();
            OnPropertyChanged();
        }
    }

    public System.Windows.Input.ICommand RemoveCommand { get; }
}
