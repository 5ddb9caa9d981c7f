/*
 * The download run: a few files at once, each resumed from what is on disk with a Range request,
 * passing network failures tried again, and the counters that the window reads while it runs.
 * Stop ends the run with a result, leaving partial files for the next run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Obrazo.Downloads.Core;

/// <summary>A file being fetched: how long it should be, how much is on disk, and what it is doing.</summary>
public sealed record ActiveFile(PlannedFile File, long? Length, long BytesOnDisk, string Status);

public sealed record RunSnapshot(long BytesReceived, int FilesFinished, int FilesFailed, double BytesPerSecond,
    IReadOnlyList<ActiveFile> Active);

/// <summary>Written by the workers, read by the window's clock.</summary>
public sealed class RunCounters
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ConcurrentDictionary<PlannedFile, ActiveFile> _active = new();
    private long _bytes;
    private int _finished, _failed;

    public RunSnapshot Snapshot()
    {
        var bytes = Interlocked.Read(ref _bytes);
        var seconds = _clock.Elapsed.TotalSeconds;
        return new RunSnapshot(bytes, Volatile.Read(ref _finished), Volatile.Read(ref _failed),
            seconds > 0 ? bytes / seconds : 0, _active.Values.OrderBy(a => a.File.FullPath, StringComparer.Ordinal).ToList());
    }

    internal void Show(ActiveFile file) => _active[file.File] = file;

    internal void Received(PlannedFile file, int bytes)
    {
        Interlocked.Add(ref _bytes, bytes);
        if (_active.TryGetValue(file, out var a))
            _active[file] = a with { BytesOnDisk = a.BytesOnDisk + bytes, Status = "downloading" };
    }

    internal void Done(PlannedFile file, bool ok)
    {
        _active.TryRemove(file, out _);
        Interlocked.Increment(ref ok ? ref _finished : ref _failed);
    }
}

/// <summary>A file that could not be had, and why.</summary>
public sealed record FileProblem(PlannedFile File, ErrorKind Kind);

public sealed record RunResult(int Downloaded, int AlreadyComplete, IReadOnlyList<FileProblem> Failed,
    FileProblem? Fatal, bool Cancelled)
{
    public bool AllDone => !Cancelled && Fatal is null && Failed.Count == 0;
}

/// <summary>Why a file failed; <see cref="Passing"/> may go away if tried again, <see cref="Fatal"/> stops every file.</summary>
internal sealed class DownloadException(ErrorKind kind, string detail, bool passing = false) : Exception(detail)
{
    public ErrorKind Kind { get; } = kind;
    public bool Passing { get; } = passing;
    public bool Fatal => Kind is ErrorKind.DiskFull or ErrorKind.FolderMissing;
}

/// <summary>Gets one file into its place, resuming what is already there.</summary>
public sealed class FileDownloader(HttpClient http, VerifiedStore verified, FileLog log)
{
    private const int Attempts = 3;

    /// <returns>True when it was fetched, false when it was already complete.</returns>
    /// <exception cref="DownloadException">It could not be had.</exception>
    internal async Task<bool> DownloadAsync(PlannedFile file, RunCounters counters, CancellationToken token)
    {
        if (LocalFiles.IsComplete(file, LocalFiles.LengthOf(file.FullPath), verified))
            return false;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await FetchAsync(file, counters, token);
                return true;
            }
            catch (DownloadException e) when (e.Passing && attempt < Attempts)
            {
                log.Write($"retry {file.ManifestFile.Path}: {e.Kind}, {e.Message}");
                counters.Show(new ActiveFile(file, file.ManifestFile.Size, LocalFiles.LengthOf(file.FullPath) ?? 0, "trying again"));
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), token);
            }
        }
    }

    private async Task FetchAsync(PlannedFile file, RunCounters counters, CancellationToken token)
    {
        var size = file.ManifestFile.Size;
        var length = LocalFiles.LengthOf(file.FullPath) ?? 0;
        if (length > size)
            length = 0;                      // longer than it should be: fetched again whole
        using var request = new HttpRequestMessage(HttpMethod.Get, file.ManifestFile.Url);
        if (length > 0)
            request.Headers.Range = new RangeHeaderValue(length, null);
        counters.Show(new ActiveFile(file, size, length, length > 0 ? "resuming" : "starting"));

        using var response = await Network(() => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), token);
        var status = (int)response.StatusCode;
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
            && response.Content.Headers.ContentRange?.Length == length)
        {
            verified.MarkComplete(file, length);  // all of it was there already
            return;
        }
        if (!response.IsSuccessStatusCode)
            throw new DownloadException(status is 404 or 410 ? ErrorKind.NotFound : ErrorKind.ServerError,
                $"HTTP {status} for {file.ManifestFile.Url}", status >= 500 || status is 408 or 416 or 429);
        // A server that answers 200 to a Range request sends the whole file.
        var resume = response.StatusCode == HttpStatusCode.PartialContent;
        if (!resume)
            length = 0;
        var expected = size ?? (resume ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength);
        log.Write(resume ? $"resume {file.ManifestFile.Path} from {length}" : $"get {file.ManifestFile.Path}");

        await using var body = await Network(() => response.Content.ReadAsStreamAsync(token), token);
        await using var output = Disk(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
            return new FileStream(file.FullPath, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        });
        counters.Show(new ActiveFile(file, expected, length, "downloading"));
        var buffer = new byte[81920];
        int read;
        while ((read = await Network(() => body.ReadAsync(buffer, token).AsTask(), token)) > 0)
        {
            await Disk(() => output.WriteAsync(buffer.AsMemory(0, read), token).AsTask());
            length += read;
            counters.Received(file, read);
        }
        await Disk(() => output.FlushAsync(token));

        if (expected is { } e && length != e)
            throw new DownloadException(ErrorKind.WrongSize, $"{file.ManifestFile.Path} has {length} bytes, not {e}");
        verified.MarkComplete(file, length);
        log.Write($"done {file.ManifestFile.Path} ({length} bytes)");
    }

    /// <summary>Network failures as passing ones; Stop passes as it is.</summary>
    private static async Task<T> Network<T>(Func<Task<T>> step, CancellationToken token)
    {
        try { return await step(); }
        catch (Exception e) when (e is HttpRequestException or IOException
                                  || e is OperationCanceledException && !token.IsCancellationRequested)
        {
            throw new DownloadException(e is OperationCanceledException ? ErrorKind.Timeout : ErrorKind.Network, e.Message, passing: true);
        }
    }

    private static T Disk<T>(Func<T> step)
    {
        try { return step(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new DownloadException(Folders.KindOf(e), e.Message);
        }
    }

    private static async Task Disk(Func<Task> step)
    {
        try { await step(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new DownloadException(Folders.KindOf(e), e.Message);
        }
    }
}

/// <summary>Runs a plan a few files at a time; a failed file does not stop the others.</summary>
public sealed class DownloadRunner(FileDownloader downloader, FileLog log)
{
    public async Task<RunResult> RunAsync(IReadOnlyList<PlannedFile> plan, int parallel, RunCounters counters,
        CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        int downloaded = 0, complete = 0;
        var failed = new ConcurrentQueue<FileProblem>();
        FileProblem? fatal = null;
        var cancelled = false;
        try
        {
            await Parallel.ForEachAsync(plan, new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = stop.Token },
                async (file, ct) =>
                {
                    try
                    {
                        if (await downloader.DownloadAsync(file, counters, ct))
                            Interlocked.Increment(ref downloaded);
                        else
                            Interlocked.Increment(ref complete);
                        counters.Done(file, true);
                    }
                    catch (DownloadException e)
                    {
                        log.Write($"FAILED {file.ManifestFile.Path}: {e.Kind}, {e.Message}");
                        counters.Done(file, false);
                        if (!e.Fatal)
                            failed.Enqueue(new FileProblem(file, e.Kind));
                        else if (Interlocked.CompareExchange(ref fatal, new FileProblem(file, e.Kind), null) is null)
                            stop.Cancel();   // every other file would fail the same way
                    }
                });
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            cancelled = token.IsCancellationRequested;
        }
        log.Write($"end: downloaded {downloaded}, already complete {complete}, failed {failed.Count}"
            + (fatal is null ? "" : $", stopped by {fatal.Kind}") + (cancelled ? ", stopped by the user" : ""));
        return new RunResult(downloaded, complete, failed.ToList(), fatal, cancelled);
    }
}
