/*
 * Runs one HTTP GET on a background task that ResumeAsync starts, writes the body to FilePath, and
 * counts received bytes under one lock that every public member also takes. Pause and stop cancel
 * that task. A later resume asks for a Range from the file's current length and appends if the
 * server answers 206; otherwise it rewrites the file from zero. Snapshots measure speed against
 * the previous snapshot. Heartbeats report bytes not yet committed, and CommitAsync adds them to
 * the committed total.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Elvilin.Core.Api;
using TaskStatus = Elvilin.Core.Tasks.TaskStatus;

namespace Elvilin.Core.Download;

/// <summary>
/// One HTTP download into its save folder, continued with a Range request after a pause. Keyed for
/// the heartbeat by its Mag-ID, the 32-hex MD5 of the URL.
/// </summary>
public sealed class HttpDownloadSession : IMagTorrentSession
{
    /// <summary>
    /// Shared by every session, with no timeout, so a long transfer ends only by cancellation, end
    /// of stream or failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private CancellationTokenSource? _cts;
    private long _received;
    private long _total;
    private long _committedDown;
    /// <summary>
    /// Bytes and clock seconds at the last snapshot. For example, 5 MB more after 2 s gives a rate
    /// of 2.5 MB/s.
    /// </summary>
    private (long Bytes, double Seconds) _rateMark;
    private string _status = TaskStatus.Paused;

    public HttpDownloadSession(string url, string filePath)
    {
        Url = url;
        FilePath = filePath;
        InfoHash = MagId(url);
    }

    public string InfoHash { get; }
    public string Url { get; }
    public string FilePath { get; }
    public string? Error { get; private set; }

    /// <summary>
    /// The URL is trimmed first, so URLs that differ only in surrounding whitespace get the same
    /// ID.
    /// </summary>
    public static string MagId(string url) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url.Trim()))).ToLowerInvariant();

    public Task ResumeAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Keeps a second RunAsync from writing the same file. The run is not awaited, and
            // RunAsync records its own failures in Error and status.
            if (_status is TaskStatus.Downloading or TaskStatus.Completed) return Task.CompletedTask;
            _status = TaskStatus.Downloading;
            Error = null;
            _cts = new CancellationTokenSource();
            _ = RunAsync(_cts.Token);
        }
        return Task.CompletedTask;
    }

    public Task PauseAsync(CancellationToken ct = default) => Halt(TaskStatus.Paused);

    public Task StopAsync(CancellationToken ct = default) => Halt(TaskStatus.Paused);

    /// <summary>Nothing to verify piece by piece; a finished file is checked by its length.</summary>
    public Task RecheckAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // A completed task whose file is gone or has another length drops back to Paused, so
            // the resume below fetches it again instead of ignoring it.
            if (_status == TaskStatus.Completed && (!File.Exists(FilePath) || new FileInfo(FilePath).Length != _total)) _status = TaskStatus.Paused;
        }
        return ResumeAsync(ct);
    }

    public Task SetAccelerateModeAsync(bool enabled, CancellationToken ct = default) => Task.CompletedTask;

    public Task SetUploadModeAsync(string mode, CancellationToken ct = default) => Task.CompletedTask;

    public TaskProgressSnapshot GetProgressSnapshot()
    {
        lock (_gate)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // Every call moves the mark, so two callers split the measurement between them. The
            // rate is zero when no clock time has passed since the mark.
            var rate = now > _rateMark.Seconds ? (_received - _rateMark.Bytes) / (now - _rateMark.Seconds) : 0;
            _rateMark = (_received, now);
            // For example, 250 of 1000 bytes gives 0.25. The ratio is capped at 1, and it is 0
            // while the total is unknown.
            var progress = _status == TaskStatus.Completed ? 1 : _total > 0 ? Math.Min(1, (double)_received / _total) : 0;
            return new(progress, _status, Math.Max(_total, _received), Math.Max(0, rate), 0, 0);
        }
    }

    public TorrentRuntimeDetails GetRuntimeDetails() => TorrentRuntimeDetails.Empty;

    public Task<HeartbeatPayload?> DrainAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Draining leaves the committed count alone, so bytes from a payload that is never
            // committed are reported again in the next drain.
            return Task.FromResult<HeartbeatPayload?>(new HeartbeatPayload
            {
                EventId = Guid.NewGuid().ToString("N"),
                InfoHash = InfoHash,
                Status = _status == TaskStatus.Downloading ? ResourceStatus.Leeching : ResourceStatus.Offline,
                UploadMode = UploadMode.Disabled,
                DownloadDelta = _received - _committedDown
            });
        }
    }

    public Task CommitAsync(HeartbeatPayload payload, CancellationToken ct = default)
    {
        lock (_gate) _committedDown += payload.DownloadDelta;
        return Task.CompletedTask;
    }

    private Task Halt(string status)
    {
        lock (_gate)
        {
            _cts?.Cancel();
            // Only a running download changes status; a Completed or Error state stays as it is.
            if (_status == TaskStatus.Downloading) _status = status;
        }
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var existing = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, Url);
            // If the server ignores the range and answers 200, the code below starts again at zero
            // and recreates the file.
            if (existing > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            lock (_gate)
            {
                _received = resumed ? existing : 0;
                // Remaining length plus bytes already held: 400 on disk and a Content-Length of
                // 600 give 1000. Without a Content-Length the total equals the bytes held until
                // the stream ends.
                _total = (response.Content.Headers.ContentLength ?? 0) + _received;
            }
            await using (var file = new FileStream(FilePath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            await using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    lock (_gate) _received += read;
                }
            }
            lock (_gate)
            {
                // At the end of the stream the actual count becomes the total.
                _total = _received;
                _status = TaskStatus.Completed;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            // Cancellation by Halt is swallowed above, leaving the Paused status it set; a
            // TaskCanceledException without a cancel request lands here as an error.
            lock (_gate)
            {
                Error = "下载失败：" + ex.Message;
                _status = TaskStatus.Error;
            }
        }
    }
}
