/*
 * What is already in the download folder: each chosen file's place there, which are complete,
 * how much of the others is there, and the record of files that an earlier run found complete.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Obrazo.Downloads.Core;

/// <summary>A chosen file and where it goes.</summary>
public sealed record PlannedFile(string FullPath, ManifestFile ManifestFile);

/// <summary>What a plan holds, what of it is complete, and what is left to get.</summary>
public sealed record LocalCheck(Selection Total, Selection Complete, long PartialBytes, long BytesToDownload);

public static class LocalFiles
{
    /// <exception cref="ArgumentException">A manifest path leads out of the folder.</exception>
    public static IReadOnlyList<PlannedFile> Plan(string folder, IEnumerable<ManifestFile> files) =>
        files.Select(f => new PlannedFile(SafePath.Join(folder, f.Path), f)).ToList();

    public static LocalCheck Check(IReadOnlyList<PlannedFile> plan, VerifiedStore verified)
    {
        var complete = new List<ManifestFile>();
        long partial = 0, left = 0;
        foreach (var p in plan)
        {
            var length = LengthOf(p.FullPath);
            if (IsComplete(p, length, verified))
            {
                complete.Add(p.ManifestFile);
                continue;
            }
            // A file longer than it should be is fetched again from the start.
            var kept = length is { } n && (p.ManifestFile.Size is not { } size || n < size) ? n : 0;
            partial += kept;
            left += p.ManifestFile.Size - kept ?? 0;
        }
        return new LocalCheck(Selection.Sum(plan.Select(p => p.ManifestFile)), Selection.Sum(complete), partial, left);
    }

    /// <summary>The file's length on disk; null when it is not there.</summary>
    internal static long? LengthOf(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info.Length : null;
    }

    /// <summary>Of the right size, or, when the size is not known, found complete by an earlier run.</summary>
    internal static bool IsComplete(PlannedFile p, long? length, VerifiedStore verified) =>
        length is { } n && (p.ManifestFile.Size is { } size ? n == size : verified.IsComplete(p, n));
}

/// <summary>
/// The files that a download found complete, with their lengths, kept in the folder so that a
/// file whose size the manifest leaves out is not fetched again.
/// </summary>
public sealed class VerifiedStore
{
    private readonly string _path;
    private readonly ConcurrentDictionary<string, long> _lengths = new(StringComparer.Ordinal);
    private bool _changed;

    private VerifiedStore(string path) => _path = path;

    public static VerifiedStore Load(string folder)
    {
        var store = new VerifiedStore(Path.Combine(folder, "Shiurim Downloader verified.txt"));
        try
        {
            // One line a file: its length, a tab, its path in the manifest.
            foreach (var line in File.ReadLines(store._path))
                if (line.Split('\t', 2) is [var length, var path] && long.TryParse(length, CultureInfo.InvariantCulture, out var n))
                    store._lengths[path] = n;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // None known yet.
        }
        return store;
    }

    public bool IsComplete(PlannedFile file, long length) =>
        _lengths.TryGetValue(file.ManifestFile.Path, out var n) && n == length;

    public void MarkComplete(PlannedFile file, long length)
    {
        _lengths[file.ManifestFile.Path] = length;
        _changed = true;
    }

    public void Save()
    {
        if (!_changed)
            return;
        try
        {
            File.WriteAllLines(_path, _lengths.Select(p => p.Value.ToString(CultureInfo.InvariantCulture) + "\t" + p.Key));
            _changed = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only a speed-up for the next run.
        }
    }
}
