/*
 * Declares a download queue: an observable list of jobs, calls to enqueue, cancel, retry and
 * remove them, and an Installed event.
 */
using System.Collections.ObjectModel;
using GC.Models;

namespace GC.Services;

public interface IDownloadCenter
{
    ObservableCollection<IDownloadJob> Jobs { get; }
    event Action? Installed;

    IDownloadJob Enqueue(RemoteModel model);
    void Cancel(IDownloadJob job);
    void Retry(IDownloadJob job);
    void Remove(IDownloadJob job);
    void ClearFinished();
    int ActiveCount { get; }
}
