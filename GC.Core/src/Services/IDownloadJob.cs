/*
 * Describes one download job whose state, progress and error can be set from outside, with changes
 * raised through INotifyPropertyChanged.
 */
using GC.Models;

namespace GC.Services;

public interface IDownloadJob : System.ComponentModel.INotifyPropertyChanged
{
    RemoteModel Model { get; }
    string Id { get; }
    string Name { get; }
    string Version { get; }
    /// <summary>
    /// Each job holds its own cancellation source.
    /// </summary>
    CancellationTokenSource Cts { get; }
    DownloadState State { get; set; }
    double Progress { get; set; }
    string StatusText { get; }
    string DetailText { get; }
    string? Error { get; set; }
    bool IsActive { get; }
    bool CanRetry { get; }
    bool IsDone { get; }
    void RefreshText();
}

public enum DownloadState
{
    Queued,
    Running,
    Completed,
    Failed,
    Canceled
}
