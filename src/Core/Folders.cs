/*
 * The download folder: what the user typed made into a full path, the free space of its drive,
 * a check that it can be written, and the log of each run kept inside it.
 */
using System.Globalization;

namespace Obrazo.Downloads.Core;

public static class Folders
{
    /// <summary>The full path of what the user typed.</summary>
    /// <exception cref="ArgumentException">The path is not a full path, or not a path at all.</exception>
    /// <exception cref="NotSupportedException">The path has a form the system does not take.</exception>
    /// <exception cref="IOException">The path is too long.</exception>
    public static string CleanFolder(string typed)
    {
        var text = typed.Trim().Trim('"');
        if (!Path.IsPathFullyQualified(text))
            throw new ArgumentException("not a full path: " + text, nameof(typed));
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(text));
    }

    /// <summary>The free bytes of the drive the folder is on, made or not; null when not known.</summary>
    public static long? FreeSpace(string folder)
    {
        try
        {
            var existing = Path.GetFullPath(folder);
            while (!Directory.Exists(existing))
                existing = Path.GetDirectoryName(existing) ?? throw new DirectoryNotFoundException(folder);
            return new DriveInfo(existing).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Makes the folder and checks that a file can be written in it.</summary>
    /// <returns>Null when it can; otherwise what is wrong, with the detail in the log.</returns>
    public static ErrorKind? Prepare(string folder, FileLog log)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Write($"cannot use folder {folder}: {e.Message}");
            return KindOf(e);
        }
    }

    /// <summary>What a failure to write on the disk means for the user.</summary>
    internal static ErrorKind KindOf(Exception e) => e switch
    {
        UnauthorizedAccessException => ErrorKind.AccessDenied,
        DirectoryNotFoundException or DriveNotFoundException => ErrorKind.FolderMissing,
        // ENOSPC on Linux and macOS; ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows.
        IOException { HResult: 28 or unchecked((int)0x80070070) or unchecked((int)0x80070027) } => ErrorKind.DiskFull,
        _ => ErrorKind.CannotWrite,
    };
}

/// <summary>
/// The log of one run: lines written before <see cref="Open"/> are kept and written when it opens
/// the log file in the download folder. Safe to write from several threads.
/// </summary>
public sealed class FileLog : IDisposable
{
    private readonly List<string> _waiting = new();
    private StreamWriter? _writer;

    /// <summary>The log file; null until it is open.</summary>
    public string? Path { get; private set; }

    public void Write(string line)
    {
        line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line;
        lock (_waiting)
        {
            if (_writer is null)
                _waiting.Add(line);
            else
                try { _writer.WriteLine(line); }
                catch (IOException) { }    // a full disk is reported by the download itself
        }
    }

    /// <summary>Adds this run to the log file in the folder; a log that cannot be written is skipped.</summary>
    public void Open(string folder)
    {
        var path = System.IO.Path.Combine(folder, "Shiurim Downloader log.txt");
        lock (_waiting)
        {
            try
            {
                _writer = new StreamWriter(path, append: true) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return;
            }
            Path = path;
            _writer.WriteLine();
            _waiting.ForEach(_writer.WriteLine);
            _waiting.Clear();
        }
    }

    public void Dispose()
    {
        lock (_waiting)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
