/*
 * What the engine says to the user: sizes, counts and durations in plain words, one sentence for
 * each kind of error, and the folder offered before one is chosen. Also the shared HTTP client.
 */
using System.Globalization;

namespace Obrazo.Downloads.Core;

/// <summary>What went wrong, in the terms the user can act on.</summary>
public enum ErrorKind
{
    Timeout,
    Network,
    NotFound,
    ServerError,
    BadManifest,
    WrongSize,
    DiskFull,
    AccessDenied,
    FolderMissing,
    CannotWrite,
}

public static class Texts
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>"Shiurim" in the user's documents, or in the home folder where there are none.</summary>
    public static string DefaultFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents.Length > 0 ? documents : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Shiurim");
    }

    public static string ErrorMessage(ErrorKind kind) => kind switch
    {
        ErrorKind.Timeout => "The server took too long to answer. Please check the internet connection and try again.",
        ErrorKind.Network => "The server could not be reached. Please check the internet connection and try again.",
        ErrorKind.NotFound => "The server does not have what was asked for (it may have moved). Please try again later.",
        ErrorKind.ServerError => "The server had a problem. Please try again later.",
        ErrorKind.BadManifest => "The list of shiurim could not be read. Please try again later.",
        ErrorKind.WrongSize => "Some files arrived with the wrong size. Press Download to fetch them again.",
        ErrorKind.DiskFull => "The drive is full. Free some space or choose another folder.",
        ErrorKind.AccessDenied => "This program may not write in that folder. Please choose another folder.",
        ErrorKind.FolderMissing => "The folder is no longer there (was a USB drive taken out?). Please check it and try again.",
        _ => "The files could not be saved in that folder. Please choose another folder.",
    };

    /// <summary>For example "12.3 MB" or "850 bytes", in steps of 1000.</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1000)
            return Count((int)bytes, "byte", "bytes");
        double value = bytes;
        var unit = 0;
        string[] units = ["KB", "MB", "GB", "TB"];
        for (value /= 1000; value >= 999.95 && unit < units.Length - 1; value /= 1000)
            unit++;
        return value.ToString(value < 100 ? "0.0" : "0", Invariant) + " " + units[unit];
    }

    /// <summary>For example "1 file" or "1,204 files".</summary>
    public static string Count(int n, string singular, string plural) =>
        n.ToString("#,0", Invariant) + " " + (n == 1 ? singular : plural);

    /// <summary>For example "50 seconds", "12 minutes" or "2 hours 5 minutes".</summary>
    public static string Duration(TimeSpan t) =>
        t.TotalMinutes < 1 ? Count((int)Math.Ceiling(t.TotalSeconds), "second", "seconds")
        : t.TotalHours < 1 ? Count((int)Math.Round(t.TotalMinutes), "minute", "minutes")
        : Count((int)t.TotalHours, "hour", "hours") + " " + Count(t.Minutes, "minute", "minutes");
}

public static class HttpClients
{
    /// <summary>One client for the catalogue and all downloads, with this many connections to a server.</summary>
    public static HttpClient Create(int maxConnections, string userAgent)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = maxConnections,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return client;
    }
}
