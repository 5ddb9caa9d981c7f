/*
 * The catalogue as the server publishes it: a JSON file naming the versions and, for each
 * recording (a path-like key such as "Chumash/Bereishis/5770"), one file per version it is in.
 * LoadAsync fetches it, retrying passing failures, and resolves relative file URLs against the
 * manifest's own URL.
 */
using System.Net;
using System.Text.Json;

namespace Obrazo.Downloads.Core;

public sealed record ManifestVersion(string Id, string Name, string Description);

/// <summary>One file: where it goes inside the download folder, its size when known, where to get it.</summary>
public sealed record ManifestFile(string Path, long? Size, Uri Url);

/// <summary>One recording and its file in each version (version id → file).</summary>
public sealed record ManifestRecording(string Key, IReadOnlyDictionary<string, ManifestFile> Files);

public sealed record Manifest(
    DateTimeOffset? GeneratedAt, IReadOnlyList<ManifestVersion> Versions, IReadOnlyList<ManifestRecording> Recordings);

/// <summary>The catalogue could not be had; the message is for the user.</summary>
public sealed class ManifestException(string message) : Exception(message);

public static class ManifestParser
{
    private const int Attempts = 4;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static async Task<Manifest> LoadAsync(string source, HttpClient http,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken token)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
            throw Error(ErrorKind.BadManifest);
        for (var attempt = 1; ; attempt++)
        {
            ErrorKind kind;
            try
            {
                using var response = await http.GetAsync(uri, token);
                if (response.IsSuccessStatusCode)
                    return Parse(await response.Content.ReadAsByteArrayAsync(token), uri);
                var status = (int)response.StatusCode;
                kind = response.StatusCode == HttpStatusCode.NotFound ? ErrorKind.NotFound : ErrorKind.ServerError;
                // Only a busy or failing server is worth asking again.
                if (status < 500 && status is not (408 or 429))
                    throw Error(kind);
            }
            catch (Exception e) when (e is HttpRequestException or IOException)
            {
                kind = ErrorKind.Network;
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested)
            {
                kind = ErrorKind.Timeout;
            }
            if (attempt == Attempts)
                throw Error(kind);
            await delay(TimeSpan.FromSeconds(2 * attempt), token);
        }
    }

    private static Manifest Parse(byte[] json, Uri source)
    {
        Manifest? m;
        try { m = JsonSerializer.Deserialize<Manifest>(json, Options); }
        catch (JsonException) { throw Error(ErrorKind.BadManifest); }
        if (m?.Versions is not { Count: > 0 } || m.Versions.Any(v => v?.Id is null || v.Name is null)
            || m.Recordings is null)
            throw Error(ErrorKind.BadManifest);

        // Every key names one recording, with no empty part, and no recording is also a folder.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var folders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in m.Recordings)
        {
            if (string.IsNullOrEmpty(r?.Key) || r.Key.Split('/').Any(string.IsNullOrWhiteSpace) || !keys.Add(r.Key)
                || r.Files is null || r.Files.Values.Any(f => f?.Path is null || f.Url is null))
                throw Error(ErrorKind.BadManifest);
            for (var i = r.Key.IndexOf('/'); i > 0; i = r.Key.IndexOf('/', i + 1))
                folders.Add(r.Key[..i]);
        }
        if (keys.Overlaps(folders))
            throw Error(ErrorKind.BadManifest);

        return m with
        {
            Recordings = m.Recordings.Select(r => r with
            {
                Files = r.Files.ToDictionary(f => f.Key, f => f.Value with { Url = new Uri(source, f.Value.Url) }),
            }).ToList(),
        };
    }

    private static ManifestException Error(ErrorKind kind) => new(Texts.ErrorMessage(kind));
}
