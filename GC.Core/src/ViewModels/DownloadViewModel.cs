/*
 * Drives a model download page: it turns the sources stored in settings into rows, loads the
 * remote model index for the selected source, and summarises the shared download job list.
 * Selecting a source starts LoadAsync, which may first switch to the source the selector reports
 * as fastest, then fetches the index and flags models already found by the local scan. Overlapping
 * loads are settled by a cancellation token plus a generation counter, so only the newest load
 * writes results or clears IsBusy. Source rows call back into their owner to remove, refresh or
 * report enable changes, and a language change makes every row, model and job re-raise its text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GC.Models;
using GC.Services;

namespace GC.ViewModels;

/// <summary>
/// The download page. Pick a source, see what's available, switch to the fastest reachable source, and
/// watch every download in the persistent background panel — regardless of which page is open.
/// </summary>
public partial class DownloadViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly MainViewModel _main;
    private bool _initialized;
    /// <summary>
    /// Token of the load in progress; each LoadAsync cancels and disposes the previous one before
    /// creating its own.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Bumped by every LoadAsync; a load compares its captured value with this to tell whether a
    /// newer load has started since.
    /// </summary>
    private int _loadGeneration;

    public DownloadViewModel(AppServices services, MainViewModel main)
    {
        _services = services;
        _main = main;

        // Jobs is owned by the download service and may already hold jobs, so those are hooked
        // here, while later additions and removals are hooked or unhooked in OnJobsChanged.
        Jobs.CollectionChanged += OnJobsChanged;
        foreach (var j in Jobs) j.PropertyChanged += OnJobPropertyChanged;
        L.I.LanguageChanged += RefreshLanguage;

        RebuildSources();
        UpdateJobState();
    }

    public ObservableCollection<IDownloadJob> Jobs => _services.Downloads.Jobs;
    public ObservableCollection<SourceItemViewModel> Sources { get; } = new();
    public ObservableCollection<RemoteModelRowViewModel> Models { get; } = new();

    [ObservableProperty] private SourceItemViewModel? _selectedSource;
    [ObservableProperty] private string _importUrl = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _hasModels;
    [ObservableProperty] private bool _isBackgroundOpen = true;
    [ObservableProperty] private string _jobSummary = "";
    [ObservableProperty] private bool _hasJobs;
    [ObservableProperty] private bool _isSourceEmpty;
    public string BackgroundTitle => L.I["dl.background"];
    public string ImportHint => L.I["dl.hint"];

    /// <summary>Called by the window when the page is first shown.</summary>
    public void OnShown()
    {
        // Makes the default selection happen once per instance, so later showings keep whatever
        // the user picked.
        if (_initialized) return;
        _initialized = true;
        // Pick the first usable source if the user hasn't yet.
        SelectedSource ??= Sources.FirstOrDefault(s => s.Model.Enabled && !string.IsNullOrWhiteSpace(s.Model.Url))
                          ?? Sources.FirstOrDefault();
    }

    /// <summary>
    /// Generated hook for SelectedSource; it runs on every assignment, including those made inside
    /// LoadAsync, ImportAsync and RemoveSource.
    /// </summary>
    partial void OnSelectedSourceChanged(SourceItemViewModel? value)
    {
        // Null arrives when RemoveSource leaves no rows; that case clears the list itself.
        if (value == null) return;
        if (string.IsNullOrWhiteSpace(value.Model.Url))
        {
            Models.Clear(); HasModels = false; IsSourceEmpty = true;
            StatusMessage = L.I["dl.pickSource"]; return;
        }
        // Not awaited; LoadAsync catches its own exceptions, and a newer load supersedes this one.
        _ = LoadAsync(value, force: false);
    }

    /// <summary>
    /// Recreates every row from settings and restores the selection by Id; if no new row matches,
    /// the current SelectedSource reference is kept.
    /// </summary>
    private void RebuildSources()
    {
        var keepId = SelectedSource?.Model.Id;
        Sources.Clear();
        foreach (var src in _services.Settings.Current.Sources)
            Sources.Add(new SourceItemViewModel(src, this, _services));
        SelectedSource = Sources.FirstOrDefault(s => s.Model.Id == keepId) ?? SelectedSource;
    }

    internal void OnSourceEnabledChanged(SourceItemViewModel source)
    {
        // Only disabling the selected source clears the list; re-enabling does not reload it.
        if (!source.Model.Enabled && SelectedSource == source) { Models.Clear(); HasModels = false; IsSourceEmpty = true; }
    }

    internal void RemoveSource(SourceItemViewModel source)
    {
        if (source.Model.BuiltIn) return;   // presets can only be disabled, never deleted
        // The source is removed from settings and saved before its row leaves the list.
        _services.Settings.Current.Sources.Remove(source.Model);
        _services.Settings.Save();
        var wasSelected = SelectedSource == source;
        Sources.Remove(source);
        if (wasSelected)
        {
            // Falls back to the first remaining row, which starts a load through
            // OnSelectedSourceChanged.
            SelectedSource = Sources.FirstOrDefault();
            if (SelectedSource == null) { Models.Clear(); HasModels = false; }
        }
    }

    // ---------- import & refresh ----------

    [RelayCommand]
    private async Task ImportAsync()
    {
        // One click: test which source is currently reachable and switch to it.
        var fastest = await _services.Selector.PickFastestAsync(measure: true);
        // A row qualifies only if the fastest Id is a known preset, the preset detected from the
        // row's URL has that Id, and the row is enabled.
        var target = Sources.FirstOrDefault(x => SourcePreset.Find(fastest.Id) is not null && SourcePreset.Detect(x.Model.Url).Id == fastest.Id && x.Model.Enabled);
        if (target is null) { StatusMessage = "没有可用的下载源"; return; }
        SelectedSource = target;
        var latency = _services.Selector.LastLatency;
        // Appends each measured latency as "name value ms", joined by a full-width comma; an Id
        // with no preset is shown as the raw key.
        StatusMessage = $"已切换到 {fastest.Name}" + (latency.Count > 0
            ? $"（{string.Join("，", latency.Select(kv => $"{SourcePreset.Find(kv.Key)?.Name ?? kv.Key} {kv.Value}ms"))}）"
            : "");
        // Assigning SelectedSource above already started a non-forced load; this forced load bumps
        // the generation, so the earlier one discards its result.
        await LoadAsync(target, force: true);
    }

    private static string DeriveName(string url)
    {
        var trimmed = url.TrimEnd('/', '\\');
        var last = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        var name = last < 0 ? trimmed : trimmed[(last + 1)..];
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return string.IsNullOrWhiteSpace(name) ? url : name;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (SelectedSource == null) return;
        await LoadAsync(SelectedSource, force: true);
    }

    internal async Task RefreshFromSource(SourceItemViewModel source)
    {
        SelectedSource = source;
        await LoadAsync(source, force: true);
    }

    private async Task LoadAsync(SourceItemViewModel source, bool force)
    {
        // A disabled source neither loads nor cancels a load already running.
        if (!source.Model.Enabled) return;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        // Captured before the first await so this load can later check whether it is still the
        // newest.
        var generation = ++_loadGeneration;
        IsBusy = true;
        StatusMessage = L.I["dl.syncing"];
        try
        {
            // Re-evaluate every time: the fastest source can change as proxies drop or recover.
            try
            {
                var fastest = await _services.Selector.PickFastestAsync(measure: false, ct: ct);
                if (fastest.Id != SourcePreset.Detect(source.Model.Url).Id)
                {
                    var target = Sources.FirstOrDefault(x => SourcePreset.Detect(x.Model.Url).Id == fastest.Id && x.Model.Enabled);
                    // Assigning SelectedSource here starts a nested load for the target, which
                    // cancels this token and bumps the generation, so this load stops at the check
                    // below and the nested one takes over.
                    if (target is not null && target != source) { SelectedSource = target; source = target; }
                }
            }
            catch { }    // the reachability probe is best-effort; load the chosen source regardless

            var index = await _services.Sources.FetchAsync(source.Model, force, ct: ct);
            // Drops the result if this load was cancelled, superseded, or the selection moved to
            // another source meanwhile.
            if (ct.IsCancellationRequested || generation != _loadGeneration || SelectedSource != source) return;
            if (index.Error != null)
            {
                Models.Clear(); HasModels = false; IsSourceEmpty = true;
                StatusMessage = DescribeError(index.Error); return;
            }

            // Ids of locally scanned models, compared case-insensitively, decide each row's
            // installed flag.
            var present = new HashSet<string>(_services.Models.Scan().Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
            Models.Clear();
            foreach (var rm in index.Models)
                Models.Add(new RemoteModelRowViewModel(rm, source, present.Contains(rm.Id), DownloadCommand));
            HasModels = Models.Count > 0;
            IsSourceEmpty = Models.Count == 0;
            StatusMessage = index.FromCache
                ? L.I.F("dl.ready", Models.Count) + " · " + L.I["dl.fromCache"]
                : L.I.F("dl.ready", Models.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) StatusMessage = ex.Message; }
        finally { if (generation == _loadGeneration) IsBusy = false; }
    }

    private static string DescribeError(string error)
    {
        // Keys starting with "dl." are looked up; if the lookup returns the key itself, the raw
        // key is shown.
        if (error.StartsWith("dl.", StringComparison.Ordinal)) { var localized = L.I[error]; return localized != error ? localized : error; }
        return error;
    }

    // ---------- downloads ----------

    [RelayCommand]
    private async Task DownloadAsync(RemoteModelRowViewModel? row)
    {
        if (row == null) return;
        // Collapse the row, open the background panel, queue the download, then drop the row from the list.
        row.RowOpacity = 0; row.RowHeight = 0;
        IsBackgroundOpen = true;
        _services.Downloads.Enqueue(row.Model);
        await Task.Delay(240);
        Models.Remove(row);
        HasModels = Models.Count > 0;
        IsSourceEmpty = Models.Count == 0;
    }

    // ---------- background job panel ----------

    [RelayCommand] private void CancelJob(IDownloadJob? job) { if (job != null) _services.Downloads.Cancel(job); }
    [RelayCommand] private void RetryJob(IDownloadJob? job) { if (job != null) _services.Downloads.Retry(job); }
    [RelayCommand] private void RemoveJob(IDownloadJob? job) { if (job != null) _services.Downloads.Remove(job); }
    [RelayCommand] private void ClearFinished() => _services.Downloads.ClearFinished();
    [RelayCommand] private void ToggleBackground() => IsBackgroundOpen = !IsBackgroundOpen;

    /// <summary>
    /// Keeps a PropertyChanged handler on exactly the jobs the collection reports adding, removed
    /// again for those it reports removing.
    /// </summary>
    private void OnJobsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null) foreach (IDownloadJob j in e.NewItems) j.PropertyChanged += OnJobPropertyChanged;
        if (e.OldItems != null) foreach (IDownloadJob j in e.OldItems) j.PropertyChanged -= OnJobPropertyChanged;
        UpdateJobState();
    }

    private void OnJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When any job finishes, refresh the installed list so the "installed" flag updates.
        if (e.PropertyName == nameof(IDownloadJob.State) && sender is IDownloadJob job && job.State == DownloadState.Completed)
            _services.Models.NotifyChanged();
        UpdateJobState();
    }

    private void UpdateJobState()
    {
        HasJobs = Jobs.Count > 0;
        JobSummary = $"{L.I["dl.background"]} ({Jobs.Count})";
        // Raised explicitly so bindings re-read the summary even when the generated setter saw an
        // unchanged string.
        OnPropertyChanged(nameof(JobSummary));
    }

    /// <summary>
    /// Subscribed to LanguageChanged in the constructor; every source row, model row and job
    /// re-raises its localized text.
    /// </summary>
    private void RefreshLanguage()
    {
        foreach (var s in Sources) s.RefreshLanguage();
        foreach (var m in Models) m.RefreshLanguage();
        foreach (var j in Jobs) j.RefreshText();
        OnPropertyChanged(nameof(BackgroundTitle));
        OnPropertyChanged(nameof(ImportHint));
        UpdateJobState();
    }
}

/// <summary>A row in the source list: shows the source and refreshes it.</summary>
public class SourceItemViewModel : ObservableObject
{
    private readonly DownloadViewModel _owner;
    private readonly AppServices _services;

    public SourceItemViewModel(ModelSource model, DownloadViewModel owner, AppServices services)
    {
        Model = model;
        _owner = owner;
        _services = services;
        // Both commands capture this row and route to the owner, which does the removal or the
        // refresh and reselection.
        RemoveCommand = new RelayCommand(() => _owner.RemoveSource(this));
        RefreshCommand = new AsyncRelayCommand(async () => await _owner.RefreshFromSource(this));
    }

    public ModelSource Model { get; }

    /// <summary>
    /// Falls back to the Id when the source has no name.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? Model.Id : Model.Name;
    public string HostText => string.IsNullOrWhiteSpace(Model.Url) ? L.I["dl.noSource"] : Model.DisplayHost;
    public bool HasUrl => !string.IsNullOrWhiteSpace(Model.Url);
    /// <summary>Built-in presets can only be disabled, never deleted.</summary>
    public bool CanRemove => !Model.BuiltIn;

    /// <summary>Whether the source is consulted; changes are saved to the settings.</summary>
    public bool Enabled
    {
        get => Model.Enabled;
        set
        {
            // Skips unchanged values, so no redundant settings save or owner callback happens.
            if (Model.Enabled == value) return;
            Model.Enabled = value;
            // Saved before notifying, so listeners see a value already persisted; the owner is
            // told last, so it can clear the list if the selected source was just disabled.
            _services.Settings.Save();
            OnPropertyChanged();
            _owner.OnSourceEnabledChanged(this);
        }
    }

    public System.Windows.Input.ICommand RemoveCommand { get; }
    public System.Windows.Input.ICommand RefreshCommand { get; }

    /// <summary>
    /// Called by the owner on a language change; both texts may depend on the current language.
    /// </summary>
    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(HostText));
    }
}
