/*
 * The engine's rules that the jobs rest on: asking the server again, what a manifest must hold,
 * paths that stay in the folder, and the words the window shows.
 */
using System.Net;
using System.Text;
using Obrazo.Downloads.Core;

namespace Obrazo.Downloader.Tests;

/// <summary>
/// Tests engine rules directly, without the window for most of them: how the manifest loader
/// retries and which server answers it gives up on, which manifests it refuses, how paths are kept
/// inside the chosen folder, and how sizes, counts and times are written. LoadAsync passes the
/// loader a wait callback that records each requested delay instead of sleeping, so retry timing
/// can be checked at once. The test for a server that ignores range requests goes through the view
/// model, because only a full download exercises that path.
/// </summary>
public sealed class Rules
{
    private readonly Catalogue _server = new();

    private Task<Manifest> LoadAsync(List<TimeSpan> waits) =>
        ManifestParser.LoadAsync(Catalogue.Manifest, new HttpClient(_server), (t, _) =>
        {
            waits.Add(t);
            return Task.CompletedTask;
        }, CancellationToken.None);

    [Fact]
    public async Task ABusyServerIsAskedAgainAndAMissingManifestIsNot()
    {
        var waits = new List<TimeSpan>();
        // Answers 503 until two waits have been recorded, then falls through to the real manifest.
        // The waits double from 2 to 4 seconds.
        _server.Answer = _ => waits.Count < 2 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null;
        var m = await LoadAsync(waits);
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)], waits);
        // The file URL is resolved against the server's address, with the space escaped as %20.
        Assert.Equal(new Uri("http://localhost/files/audio/Chumash/Shemos/Shemos%205771.mp3"),
            m.Recordings[2].Files["audio"].Url);

        waits.Clear();
        _server.Answer = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var e = await Assert.ThrowsAsync<ManifestException>(() => LoadAsync(waits));
        Assert.Equal(Texts.ErrorMessage(ErrorKind.ServerError), e.Message);
        // A 500 is retried three times and then reported with the server error text, while a 404
        // below is not retried at all.
        Assert.Equal(3, waits.Count);

        waits.Clear();
        _server.Answer = _ => new HttpResponseMessage(HttpStatusCode.NotFound);
        await Assert.ThrowsAsync<ManifestException>(() => LoadAsync(waits));
        Assert.Empty(waits);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"versions":[],"recordings":[]}""")]
    [InlineData("""{"versions":[{"id":"a","name":"A"}],"recordings":[{"key":"x","files":{}},{"key":"x/y","files":{}}]}""")]
    [InlineData("""{"versions":[{"id":"a","name":"A"}],"recordings":[{"key":"x//y","files":{}}]}""")]
    public async Task AManifestThatCannotBeUsedIsRefused(string json)
    {
        _server.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8) };
        var e = await Assert.ThrowsAsync<ManifestException>(() => LoadAsync([]));
        Assert.Equal(Texts.ErrorMessage(ErrorKind.BadManifest), e.Message);
    }

    [Fact]
    public void FilesStayInsideTheFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "shiurim");
        Assert.Equal(Path.Combine(folder, "Audio", "a.mp3"), SafePath.Join(folder, "Audio/a.mp3"));
        // Relative paths that climb out of the folder, absolute paths, and "." (which names the
        // folder itself) are all refused.
        Assert.Throws<ArgumentException>(() => SafePath.Join(folder, "../shiurim2/a.mp3"));
        Assert.Throws<ArgumentException>(() => SafePath.Join(folder, Path.GetFullPath("a.mp3")));
        Assert.Throws<ArgumentException>(() => SafePath.Join(folder, "."));

        // Surrounding spaces, quotes and a trailing separator are stripped; a relative name is
        // refused.
        Assert.Equal(folder, Folders.CleanFolder($"  \"{folder}{Path.DirectorySeparatorChar}\" "));
        Assert.Throws<ArgumentException>(() => Folders.CleanFolder("shiurim"));
    }

    [Fact]
    public async Task AServerThatSendsTheWholeFileForAPartIsTakenFromTheStart()
    {
        var folder = Catalogue.NewFolder();
        var file = Path.Combine(folder, "Audio/Chumash/Bereishis/Bereishis 5770.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Fifty zero bytes stand in for a partial file. Bytes that do not match the sample show
        // that the result was rewritten from the start, not appended to.
        File.WriteAllBytes(file, new byte[50]);
        var bytes = Catalogue.Bytes("files/audio/Chumash/Bereishis/Bereishis%205770.mp3");
        // Only requests that carry a Range header get the whole file with a plain 200.
        _server.Answer = r => r.Headers.Range is null ? null
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

        using var vm = await _server.OpenAsync(folder);
        await vm.DownloadCommand.ExecuteAsync(null);
        Assert.Equal(bytes, File.ReadAllBytes(file));
        Assert.StartsWith("All done!", vm.ResultText);
    }

    [Fact]
    public void SizesCountsAndTimesReadPlainly()
    {
        Assert.Equal("999 bytes", Texts.Size(999));
        Assert.Equal("1.0 KB", Texts.Size(1000));
        // Sizes step by 1000, and 999,950 bytes rounds up to the next unit, giving 1.0 MB.
        Assert.Equal("1.0 MB", Texts.Size(999_950));
        Assert.Equal("123 MB", Texts.Size(123_456_789));
        Assert.Equal("1 file", Texts.Count(1, "file", "files"));
        Assert.Equal("1,204 files", Texts.Count(1204, "file", "files"));
        // 49.2 seconds is shown as 50 seconds, while 12.2 minutes is shown as 12 minutes.
        Assert.Equal("50 seconds", Texts.Duration(TimeSpan.FromSeconds(49.2)));
        Assert.Equal("12 minutes", Texts.Duration(TimeSpan.FromMinutes(12.2)));
        Assert.Equal("2 hours 5 minutes", Texts.Duration(TimeSpan.FromMinutes(125)));
    }
}
