/*
 * Downloads a URL into a .part file, continuing from the bytes already on disk with a Range
 * request when possible. A 206 reply whose Content-Range starts exactly at the existing length is
 * appended to the file. A 206 reply with any other range deletes the file and restarts through a
 * recursive call. A 200 reply overwrites the file, and the return value is the file's final
 * length.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace GC.Services;

/// <summary>带 HTTP Range 续传的下载器。</summary>
public static class ResumableDownloader
{
    /// <summary>下载到 <paramref name="partPath"/>，存在则用 Range: bytes=N- 续传；返回最终字节数。</summary>
    public static async Task<long> DownloadAsync(
        HttpClient http,
        string url,
        string partPath,
        IProgress<(long done, long total)>? progress,
        CancellationToken ct)
    {
        // resumeFrom is the existing length; e.g. 1000000 bytes on disk sends Range:
        // bytes=1000000-. A size that cannot be read starts the download from zero.
        long resumeFrom = 0;
        if (File.Exists(partPath))
        {
            try { resumeFrom = new FileInfo(partPath).Length; } catch { resumeFrom = 0; }
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (resumeFrom > 0)
        {
            req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
        }

        // Error statuses throw here and leave the part file as it is.
        using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A 200 reply to a Range request carries the whole file, so resumed is false and the file
        // is recreated.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent && resumeFrom > 0;
        var total = response.Content.Headers.ContentLength;
        if (resumed)
        {
            var contentRange = response.Content.Headers.ContentRange;
            if (contentRange?.HasRange == true
                && contentRange.From == resumeFrom
                && contentRange.Length.HasValue)
            {
                // total becomes the full file size from Content-Range, so progress counts from
                // resumeFrom toward the whole length, not only the remaining body.
                total = contentRange.Length.Value;
            }
            else
            {
                // This body does not continue the file on disk: the partial file is dropped and the
                // download starts again without Range.
                response.Dispose();
                File.Delete(partPath);
                return await DownloadAsync(http, url, partPath, progress, ct).ConfigureAwait(false);
            }
        }

        var mode = resumed ? FileMode.Append : FileMode.Create;
        var dir = Path.GetDirectoryName(partPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(partPath, mode, FileAccess.Write, FileShare.Read, 81920, useAsync: true);
        var buffer = new byte[81920];
        var done = resumed ? resumeFrom : 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            // Without a known length, done is reported as the total as well.
            progress?.Report((done, total ?? done));
        }

        return SafeLength(partPath);
    }

    /// <summary>
    /// Returns 0 when the file cannot be read.
    /// </summary>
    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }
}
