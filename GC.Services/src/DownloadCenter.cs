/*
 * Tracks model downloads as observable jobs and runs them through a queue that lets two install at
 * once. Enqueue returns an active job for the same model or adds a new one at the top of Jobs and
 * starts RunAsync without awaiting it. Each State change refreshes the job's display text, and a
 * finished install notifies the repository and raises Installed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GC.Models;

namespace GC.Services;

/// <summary>몇 번 시도했건, '지금 실행 중인 작업'은 반드시 하나다 =&gt; 같은 모델을 또 받지 않는다.</summary>
public sealed partial class DownloadJob : ObservableObject, IDownloadJob
{
    public RemoteModel Model { get; }
    public string Id => Model.Id;
    public string Name => Model.LocalizedName;
    public string Version => Model.Manifest.Version;

    /// <summary>
    /// One token source per job that is never replaced, so a canceled job cannot run again and
    /// Retry builds a new job instead.
    /// </summary>
    public CancellationTokenSource Cts { get; } = new();

    [ObservableProperty] private DownloadState _state = DownloadState.Queued;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _detailText = "";
    [ObservableProperty] private string? _error;

    public DownloadJob(RemoteModel model)
    {
        Model = model;
        RefreshText();
    }

    public bool IsActive => State is DownloadState.Queued or DownloadState.Running;
    public bool CanRetry => State is DownloadState.Failed or DownloadState.Canceled;
    public bool IsDone => State == DownloadState.Completed;

    public void RefreshText()
    {
        StatusText = State switch
        {
            DownloadState.Queued => L.I["dl.status.queued"],
            DownloadState.Running => L.I["dl.status.downloading"],
            DownloadState.Completed => L.I["dl.status.done"],
            DownloadState.Failed => L.I["dl.status.failed"],
            _ => L.I["dl.status.canceled"]
        };
        // A failed job shows its error message in place of the size; any other state, or a failure
        // with no message, shows the human-readable model size.
        DetailText = State == DownloadState.Failed && !string.IsNullOrEmpty(Error)
            ? Error! : ModelScanner.HumanSize(Model.SizeBytes);
        // IsActive, CanRetry and IsDone are computed from State, so their change notices have to
        // be raised by hand here or bound views would not update.
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(IsDone));
    }

    partial void OnStateChanged(DownloadState value) => RefreshText();
    partial void OnErrorChanged(string? value) => RefreshText();
}

/// <summary>Download queue module: up to 2 at a time + retry/cancel/dedupe + refresh the local list after install.</summary>
public sealed class DownloadCenter : IDownloadCenter
{
    private readonly ModelRepository _repository;
    private readonly AppPaths _paths;
    private readonly SemaphoreSlim _slots = new(2);

    public ObservableCollection<IDownloadJob> Jobs { get; } = new();
    public event Action? Installed;

    public DownloadCenter(AppPaths paths, ModelRepository repository)
    {
        _paths = paths;
        _repository = repository;
    }

    public IDownloadJob Enqueue(RemoteModel model)
    {
        // Ids match ignoring case, and only Queued or Running jobs count, so a finished, failed or
        // canceled entry does not block a new download of the same model.
        var existing = Jobs.FirstOrDefault(j => j.Id.Equals(model.Id, StringComparison.OrdinalIgnoreCase) && j.IsActive);
        if (existing is not null) return existing;

        var job = new DownloadJob(model);
        Jobs.Insert(0, job);
        // Started without awaiting; RunAsync catches install failures itself and reports them
        // through the job's State.
        _ = RunAsync(job);
        return job;
    }

    private async Task RunAsync(IDownloadJob job)
    {
        var progress = new Progress<(long Done, long Total)>(p =>
            job.Progress = p.Total > 0 ? Math.Clamp((double)p.Done / p.Total, 0d, 1d) : 0d);

        try
        {
            await _slots.WaitAsync(job.Cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Canceled while still waiting, so no slot was taken; returning here skips the finally
            // below that releases one.
            job.State = DownloadState.Canceled;
            return;
        }

        try
        {
            job.State = DownloadState.Running;
            await ModelInstaller.InstallAsync(job.Model, _paths.ModelRoot, progress, job.Cts.Token)
                .ConfigureAwait(true);
            job.Progress = 1d;
            job.State = DownloadState.Completed;
            _repository.NotifyChanged();
            Installed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            job.State = DownloadState.Canceled;
        }
        catch (Exception e)
        {
            // Error is set before State so the refresh triggered by Failed already sees the
            // message.
            job.Error = e.Message;
            job.State = DownloadState.Failed;
        }
        finally
        {
            _slots.Release();
        }
    }

    public void Cancel(IDownloadJob job)
    {
        try { job.Cts.Cancel(); } catch { }
        // A queued job is marked Canceled here at once; a running one becomes Canceled only when
        // the installer throws on the token.
        if (job.State == DownloadState.Queued)
            job.State = DownloadState.Canceled;
    }

    public void Retry(IDownloadJob job)
    {
        if (job.IsActive) return;
        // The old entry is dropped and the model enqueued afresh, which creates a new job with a
        // fresh token.
        Jobs.Remove(job);
        Enqueue(job.Model);
    }

    public void Remove(IDownloadJob job)
    {
        Cancel(job);
        Jobs.Remove(job);
    }

    public void ClearFinished()
    {
        // Walks backwards so RemoveAt does not shift entries not yet checked; Failed jobs are kept
        // so they can still be retried.
        for (var i = Jobs.Count - 1; i >= 0; i--)
        {
            var s = Jobs[i].State;
            if (s is DownloadState.Completed or DownloadState.Canceled)
                Jobs.RemoveAt(i);
        }
    }

    public int ActiveCount => Jobs.Count(j => j.IsActive);
}
