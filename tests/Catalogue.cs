/*
 * The web server for the tests: serves the sample catalogue of stubs/catalogue from this machine's
 * disk, honouring Range as the media server does, and lets a test answer a request its own way.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Obrazo.Downloader.Gui;
using Obrazo.Downloader.Gui.ViewModels;

namespace Obrazo.Downloader.Tests;

public sealed class Catalogue : HttpMessageHandler
{
    public const string Manifest = "http://localhost/manifest.json";
    public static readonly string Folder = Path.Combine(Here(), "..", "stubs", "catalogue");

    /// <summary>When it gives a response, that is served in place of the file.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Answer;
    public readonly ConcurrentQueue<string> Requests = new();

    public static byte[] Bytes(string url) => File.ReadAllBytes(Path.Combine(Folder, Uri.UnescapeDataString(url)));

    /// <summary>
    /// The view model over this catalogue, loaded and scanned, downloading into <paramref name="folder"/>;
    /// its settings file lies beside the folder and is read when there is one.
    /// </summary>
    public async Task<MainViewModel> OpenAsync(string folder)
    {
        var settings = Path.Combine(folder, "..", "settings.json");
        var vm = new MainViewModel(Manifest, File.Exists(settings) ? AppSettings.Load(settings) : new AppSettings { Folder = folder },
            new HttpClient(this), settings);
        await vm.LoadAsync();
        await vm.ScanAsync();
        return vm;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        var from = request.Headers.Range?.Ranges.First().From ?? 0;
        Requests.Enqueue(path + (from > 0 ? " from " + from : ""));
        if (Answer?.Invoke(request) is { } answer)
            return Task.FromResult(answer);
        var file = Path.Combine(Folder, Uri.UnescapeDataString(path));
        if (!File.Exists(file))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var bytes = File.ReadAllBytes(file);
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(bytes, (int)from, bytes.Length - (int)from),
        };
        if (from > 0)
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, bytes.Length - 1, bytes.Length);
        return Task.FromResult(response);
    }

    /// <summary>A new empty folder for one test; the download folder is "files" inside it.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "shiurim-tests", Guid.NewGuid().ToString("N"), "files");
        Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
        return folder;
    }

    private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
