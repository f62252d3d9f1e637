/*
 * Shell view model that owns the four page view models, switches the displayed page and keeps one
 * "active" flag per page in step with it. It also runs the update flow that drives a status bar:
 * measure the download sources and point the update service at the fastest, check for a newer
 * launcher and optionally hand off to its self-update, then sync models and report the outcome.
 * Window work reaches the UI layer only through injected delegates and the PlayerRequested event.
 * A running flag blocks overlapping update runs, and the bar hides itself after a delay only when
 * no launcher notice is left.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GC.Models;
using GC.Services;

namespace GC.ViewModels;

/// <summary>应用主壳层：左上菜单 + 标题栏 + 右侧多页切换。核心只编排页面与更新，窗口交互由 UI 层通过回调注入。</summary>
public partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Blocks a second RunUpdateAsync while one is in flight; AutoHideAsync also reads it so a
    /// newly started run keeps the bar visible.
    /// </summary>
    private bool _updateRunning;

    public HomeViewModel Home { get; }
    public DownloadViewModel Download { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }

    public ModelHost Models { get; }

    [ObservableProperty] private ObservableObject _current;
    [ObservableProperty] private bool _isHomeActive = true;
    [ObservableProperty] private bool _isDownloadActive;
    [ObservableProperty] private bool _isSettingsActive;
    [ObservableProperty] private bool _isAboutActive;

    // ===== 更新状态条 =====
    [ObservableProperty] private bool _updateBarVisible;
    [ObservableProperty] private bool _updateBusy;
    [ObservableProperty] private double _updateProgress;  // 0..1
    [ObservableProperty] private string _updateStatus = "";
    [ObservableProperty] private string _updateDetail = "";
    [ObservableProperty] private string _launcherNotice = "";

    public string VersionText => "v" + LauncherRuntimeInfo.CurrentLauncherVersion;
    public string PlatformText => LauncherRuntimeInfo.CurrentRid;

    /// <summary>请求播放模型时触发；UI 层订阅并打开播放窗口。</summary>
    public event Action<ModelPackage>? PlayerRequested;

    /// <summary>检测到启动器新版本时询问是否更新；UI 层注入，返回 true 表示现在更新。</summary>
    public Func<string, Task<bool>>? LauncherUpdateHandler { get; set; }

    /// <summary>确认回调，由 UI 层注入；未注入时视为确认。</summary>
    public Func<string, Task<bool>>? ConfirmHandler { get; set; }

    /// <summary>
    /// Home and Download receive this shell as well as the services; assigning Current goes through
    /// the generated setter, so OnCurrentChanged runs and the flags match Home.
    /// </summary>
    public MainViewModel(AppServices services)
    {
        _services = services;
        Models = services.ModelHost;
        Home = new HomeViewModel(services, this);
        Download = new DownloadViewModel(services, this);
        Settings = new SettingsViewModel(services);
        About = new AboutViewModel(services);
        Current = Home;
    }

    [RelayCommand] public void GoHome() { Home.Refresh(); Current = Home; }
    [RelayCommand] public void GoDownload() { Current = Download; Download.OnShown(); }
    [RelayCommand] public void GoSettings() { Settings.Refresh(); Current = Settings; }
    [RelayCommand] public void GoAbout() { About.OnShown(); Current = About; }

    /// <summary>
    /// Each page has its own type, so at most one flag is true; any other object clears all four.
    /// </summary>
    partial void OnCurrentChanged(ObservableObject value)
    {
        IsHomeActive = value is HomeViewModel;
        IsDownloadActive = value is DownloadViewModel;
        IsSettingsActive = value is SettingsViewModel;
        IsAboutActive = value is AboutViewModel;
    }

    /// <summary>
    /// Memory info is refreshed before the event is raised; with no subscriber, nothing opens.
    /// </summary>
    public void PlayModel(ModelPackage package)
    {
        _services.Memory.Refresh();
        PlayerRequested?.Invoke(package);
    }

    /// <summary>弹出确认框（核心不依赖具体窗口引用，UI 层注入回调）。</summary>
    public async Task<bool> ConfirmAsync(string message)
        => ConfirmHandler is null || await ConfirmHandler(message);

    /// <summary>
    /// The manual check passes force true to both the source picker and the model sync; startup
    /// passes false.
    /// </summary>
    [RelayCommand] private Task CheckUpdate() => RunUpdateAsync(force: true);

    /// <summary>启动时调用：自动检查更新（自动模式）。</summary>
    public Task RunStartupUpdateAsync() => RunUpdateAsync(force: false);

    private async Task RunUpdateAsync(bool force)
    {
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateBarVisible = true;
            UpdateBusy = true;
            UpdateProgress = 0;
            UpdateStatus = L.I["update.checking"];
            UpdateDetail = "";
            LauncherNotice = "";

            // Maps each report onto the bar, clamping the value into 0..1 and turning a null
            // detail into an empty string.
            var progress = new Progress<UpdateProgress>(p =>
            {
                UpdateProgress = Math.Clamp(p.Value, 0, 1);
                UpdateStatus = p.Message;
                UpdateDetail = p.Detail ?? "";
            });

            // 先测速选出最快的下载源
            UpdateStatus = "正在选择最快的下载源…";
            // A failed speed test is only logged, and the flow continues with whatever remote the
            // update service already holds.
            try
            {
                var fastest = await _services.Selector.PickFastestAsync(force);
                _services.Updates.UseRemote(_services.DownloadModule.CreateRemote(fastest));
                var lat = _services.Selector.LastLatency;
                // With latencies A=120 and B=340 this reads "源：A（A 120ms，B 340ms）"; unknown keys
                // show the raw key.
                UpdateDetail = $"源：{fastest.Name}" +
                               (lat.Count > 0
                                   ? "（" + string.Join("，",
                                       lat.Select(kv => $"{SourcePreset.Find(kv.Key)?.Name ?? kv.Key} {kv.Value}ms")) + "）"
                                   : "");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[update] 测速失败，沿用当前源: {ex.Message}");
            }

            // 「先检启动器，再更新模型」：启动器自更新是整包替换，先做掉它，
            // 免得把模型写进即将被换掉的旧目录树里白忙一场
            var latest = await _services.LauncherUpdates.CheckAsync(_services.Updates.Remote);
            if (latest is not null)
            {
                // With no handler, or a false answer, the launcher update is skipped and model
                // sync still runs.
                if (LauncherUpdateHandler is not null && await LauncherUpdateHandler(latest))
                {
                    // Flags are cleared and the bar hidden before awaiting the launcher flow, so
                    // another check is not blocked and the bar does not show while that flow runs.
                    UpdateBusy = false;
                    _updateRunning = false;
                    UpdateBarVisible = false;
                    await LauncherUpdateFlow.RunAsync(_services, "正在更新启动器");
                    return;
                }
                // This text stays only until the sync result below overwrites it.
                UpdateStatus = "启动器有新版本 v" + latest + "（已跳过）";
                UpdateDetail = "点击「检查更新」可再次更新，模型仍会同步到最新";
            }

            var result = await _services.Updates.RunAsync(force: force, progress: progress);
            UpdateStatus = result.Message;
            UpdateDetail = result.Error ?? "";
            LauncherNotice = result.LauncherMessage ?? "";
            // Returning here skips the auto-hide, so the guidance stays on screen.
            if (result.Outcome == UpdateOutcome.Unavailable && Home.Models.Count == 0)
            {
                // 首次启动又连不上时给出引导，不在首页留空白
                UpdateStatus = "暂时连不上模型源，模型库为空";
                UpdateDetail = "可以到「下载」页点重试，或把模型文件夹放进 .GC/model/ 后重新打开";
                return;
            }
            if (result.UpdatedModels > 0)
            {
                // 云端有新模型时刷新首页
                Home.Refresh();
            }

            // 有启动器提示时保留状态条，否则稍后自动隐藏
            if (result.Outcome is UpdateOutcome.Ready or UpdateOutcome.Applied
                && string.IsNullOrEmpty(LauncherNotice))
            {
                // Not awaited, so finally resets the flags at once and the delay runs on its own.
                _ = AutoHideAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure in the launcher check or the model sync ends here.
            UpdateStatus = L.I["update.offline"];
            UpdateDetail = ex.Message;
        }
        finally
        {
            // Runs on every path, including the early returns.
            UpdateBusy = false;
            _updateRunning = false;
        }
    }

    private async Task AutoHideAsync()
    {
        try
        {
            // After six seconds the bar hides only if no new run has started and no launcher
            // notice is set; errors are swallowed because nothing awaits this task.
            await Task.Delay(6000);
            // 启动器自更新消息不随时间消失，要等用户去更新或忽略
            if (!_updateRunning && string.IsNullOrEmpty(LauncherNotice))
                UpdateBarVisible = false;
        }
        catch { }
    }
}
