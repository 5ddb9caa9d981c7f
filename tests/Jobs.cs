/*
 * One test for each job of the window, through MainViewModel over the engine as App joins them,
 * with the sample catalogue served from this machine's disk.
 */
using System.IO.Pipelines;
using System.Net;
using Obrazo.Downloader.Gui.ViewModels;

namespace Obrazo.Downloader.Tests;

/// <summary>
/// Drives a MainViewModel opened through the Catalogue helper against a small set of sample
/// recordings, with one test for each job of the window: loading, the tree's sizes and ticks,
/// versions, search, remembered choices, downloading, folder checks, stopping and resuming, and
/// partial failure. Each test takes a fresh folder from Catalogue.NewFolder and changes how the
/// server behaves by setting Answer to a function of the request. A null Answer, or a null result
/// from it, leaves the request to the normal catalogue. The expected sizes come from the sample
/// files: 714 bytes over five files, 411 of them under Chumash.
/// </summary>
public sealed class Jobs
{
    /// <summary>
    /// Key of the recording that most tests tick, copy or interrupt; Node looks it up by this key.
    /// </summary>
    private const string Bereishis = "Chumash/Bereishis/Bereishis 5770";
    /// <summary>
    /// xUnit creates a new instance for each test, so no Answer or request log carries over from
    /// one test to the next.
    /// </summary>
    private readonly Catalogue _server = new();

    /// <summary>
    /// Flattens every root's subtree and demands exactly one match, so a key that is missing, or
    /// hidden by a search filter, fails the test here.
    /// </summary>
    private static NodeViewModel Node(MainViewModel vm, string key) =>
        vm.Roots.SelectMany(r => r.Descendants()).Single(n => n.Node.Key == key);

    /// <summary>
    /// Puts the first length bytes of a sample file into the folder, as though an earlier run had
    /// left it there.
    /// </summary>
    private static void Copy(string folder, string path, int length)
    {
        var file = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Maps the local path to the catalogue's URL by dropping "Audio/" and escaping spaces; for
        // example, "Audio/Chumash/Shemos/Shemos 5771.mp3" becomes
        // "files/audio/Chumash/Shemos/Shemos%205771.mp3".
        var url = "files/audio/" + path["Audio/".Length..].Replace(" ", "%20");
        File.WriteAllBytes(file, Catalogue.Bytes(url)[..length]);
    }

    [Fact]
    public async Task LoadShowsTheErrorAndTryAgainLoadsTheCatalogue()
    {
        // Every request, the manifest included, gets a 404, so opening the window ends with a load
        // error and no tree.
        _server.Answer = _ => new HttpResponseMessage(HttpStatusCode.NotFound);
        using var vm = await _server.OpenAsync(Catalogue.NewFolder());
        Assert.StartsWith("The server does not have", vm.LoadError);
        Assert.False(vm.IsReady);

        _server.Answer = null;
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.True(vm.IsReady);
        Assert.Equal(["Chumash", "Yomim Tovim"], vm.Roots.Select(r => r.Name));
    }

    [Fact]
    public async Task TreeShowsSizesTicksAndWhatIsHere()
    {
        var folder = Catalogue.NewFolder();
        using var vm = await _server.OpenAsync(folder);
        Assert.Equal("3 recordings, 411 bytes", vm.Roots[0].Detail);
        Assert.Equal("5 files chosen, 714 bytes", vm.SelectedText);
        Assert.Equal("None of them are in the folder yet.", vm.HereText);
        Assert.StartsWith("Free space on that drive: ", vm.FreeText);

        // 147 bytes is the whole Bereishis file, so it counts as here; the 10 bytes of Shemos are
        // only part of that file.
        Copy(folder, "Audio/Chumash/Bereishis/Bereishis 5770.mp3", 147);
        Copy(folder, "Audio/Chumash/Shemos/Shemos 5771.mp3", 10);
        await vm.ScanAsync();
        Assert.Equal("✓ here", Node(vm, Bereishis).Here);
        Assert.Equal("1 of 3 here", vm.Roots[0].Here);
        Assert.Equal("1 file is already in the folder.", vm.HereText);
        // Only the complete file is subtracted: 714 − 147 = 567. The partial Shemos still counts
        // at its full size.
        Assert.Equal("To download: 567 bytes", vm.ToDownloadText);

        vm.Roots[1].IsChecked = false;
        Node(vm, Bereishis).IsChecked = false;
        // Unticking Yomim Tovim and Bereishis leaves Shemos and Noach: 411 − 147 = 264 bytes.
        Assert.Equal("2 files chosen, 264 bytes", vm.SelectedText);
        Assert.Null(vm.Roots[0].IsChecked);
        vm.Roots[0].IsChecked = false;       // a mixed folder ticks as a whole
        Assert.True(Node(vm, Bereishis).IsChecked);

        vm.SelectNoneCommand.Execute(null);
        Assert.False(vm.HasSomethingToDownload);
        vm.SelectWhatIsHereCommand.Execute(null);    // a part of a file counts as here
        // Bereishis (147) plus Shemos at its full 129 bytes, because the 10-byte part marks Shemos
        // as here.
        Assert.Equal("2 files chosen, 276 bytes", vm.SelectedText);
        vm.SelectAllCommand.Execute(null);
        Assert.Equal("5 files chosen, 714 bytes", vm.SelectedText);
    }

    [Fact]
    public async Task VersionsChangeWhatIsChosen()
    {
        using var vm = await _server.OpenAsync(Catalogue.NewFolder());
        vm.Versions[1].IsSelected = true;
        // With both versions chosen, the two versions' files add up: 5 + 4 = 9 files, and 714
        // bytes + 1.6 KB ≈ 2.3 KB.
        Assert.Equal("9 files chosen, 2.3 KB", vm.SelectedText);
        Assert.Equal(["714 bytes", "1.6 KB"], vm.Versions.Select(v => v.Size));

        vm.Versions[0].IsSelected = false;
        // With only the second version chosen, Shemos stays in the tree but is marked as absent,
        // and Chumash's total drops to its other two recordings.
        Assert.Equal("not in this version", Node(vm, "Chumash/Shemos/Shemos 5771").Detail);
        Assert.Equal("2 recordings, 752 bytes", vm.Roots[0].Detail);
        vm.Versions[1].IsSelected = false;
        Assert.Equal("Choose at least one version.", vm.SelectedText);
    }

    [Fact]
    public async Task SearchShowsOnlyWhatMatches()
    {
        using var vm = await _server.OpenAsync(Catalogue.NewFolder());
        // The surrounding spaces and the lower case still match "Purim". The filter keeps only the
        // matching branch and expands its ancestors so the match can be seen.
        vm.Search = " purim ";
        Assert.Equal(["Yomim Tovim"], vm.Roots.Select(r => r.Name));
        Assert.Equal(["Purim"], vm.Roots[0].Children.Select(c => c.Name));
        Assert.True(vm.Roots[0].IsExpanded);

        // Clearing the search brings both roots back and collapses the ones that were opened only
        // for the match.
        vm.Search = "";
        Assert.Equal(2, vm.Roots.Count);
        Assert.False(vm.Roots[1].IsExpanded);
    }

    [Fact]
    public async Task ChoicesAreRememberedForTheNextStart()
    {
        var folder = Catalogue.NewFolder();
        using (var vm = await _server.OpenAsync(folder))
        {
            vm.Roots[1].IsChecked = false;
            vm.Versions[1].IsSelected = true;
        }
        // A new view model on the same folder, opened after the first one is disposed, comes back
        // with the unticked root and the added version.
        using var again = await _server.OpenAsync(folder);
        Assert.Equal(folder, again.Folder);
        Assert.False(again.Roots[1].IsChecked);
        Assert.True(again.Roots[0].IsChecked);
        Assert.True(again.Versions[1].IsSelected);
    }

    [Fact]
    public async Task DownloadGetsTheMissingFilesIntoTheFolder()
    {
        var folder = Catalogue.NewFolder();
        using var vm = await _server.OpenAsync(folder);
        await vm.DownloadCommand.ExecuteAsync(null);

        // Only the first line of ResultText is checked; the lines after it may vary.
        Assert.Equal($"All done! 5 files are in {folder}.", vm.ResultText!.Split('\n')[0]);
        Assert.Equal(Catalogue.Bytes("files/audio/Chumash/Bereishis/Bereishis 5770.mp3"),
            File.ReadAllBytes(Path.Combine(folder, "Audio/Chumash/Bereishis/Bereishis 5770.mp3")));
        Assert.Equal("✓ all here", vm.Roots[0].Here);
        // The run also writes a log file inside the chosen folder, whose end line counts the
        // downloaded files.
        Assert.Contains("end: downloaded 5,", File.ReadAllText(Path.Combine(folder, "Shiurim Downloader log.txt")));

        string? shown = null;
        // Swapping ShowFolder for a delegate that records the path lets the command run without
        // opening a file browser.
        vm.ShowFolder = f => shown = f;
        vm.OpenFolderCommand.Execute(null);
        Assert.Equal(folder, shown);
    }

    [Fact]
    public async Task DownloadNeedsAFolderThatCanBeWritten()
    {
        var folder = Catalogue.NewFolder();
        using var vm = await _server.OpenAsync(folder);
        // A relative name is refused before any download starts, and the result asks for a folder.
        vm.Folder = "Shiurim";
        await vm.DownloadCommand.ExecuteAsync(null);
        Assert.Equal("Please choose a folder to save the shiurim in.", vm.ResultText);

        // The new folder's path becomes a file, so a folder inside it cannot be created and the
        // download must report a problem naming that folder.
        File.WriteAllText(folder, "");       // a file where the folder should be
        vm.Folder = Path.Combine(folder, "inside");
        await vm.DownloadCommand.ExecuteAsync(null);
        Assert.True(vm.ResultIsProblem);
        Assert.EndsWith("\n\nFolder: " + vm.Folder, vm.ResultText);
    }

    [Fact]
    public async Task StopKeepsWhatCameAndDownloadGoesOnFromThere()
    {
        var folder = Catalogue.NewFolder();
        using var vm = await _server.OpenAsync(folder);
        // The pipe holds 50 bytes and its writer is never completed, so the Bereishis response
        // blocks after 50 bytes and that download stays in progress until it is stopped.
        var held = new Pipe();
        await held.Writer.WriteAsync(Catalogue.Bytes("files/audio/Chumash/Bereishis/Bereishis%205770.mp3")[..50]);
        _server.Answer = r => r.RequestUri!.AbsolutePath.Contains("Bereishis%205770.mp3")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(held.Reader.AsStream()) }
            : null;

        var run = vm.DownloadCommand.ExecuteAsync(null);
        // Polls, calling Tick so ActiveFiles is refreshed, until Bereishis is the only active file
        // and has received some bytes; stopping any earlier would test nothing.
        while (vm.ActiveFiles is not [{ Percent: > 0 }])
        {
            await Task.Delay(20);
            vm.Tick();
        }
        Assert.Equal("Bereishis 5770", vm.ActiveFiles[0].Name);
        vm.StopCommand.Execute(null);
        await run;
        Assert.Equal("Stopped. 4 files are complete; nothing was lost. Press Download to continue where it stopped.", vm.ResultText);
        // The 50 bytes received before the stop stay on disk, so the next run can carry on from
        // that point.
        Assert.Equal(50, new FileInfo(Path.Combine(folder, "Audio/Chumash/Bereishis/Bereishis 5770.mp3")).Length);

        _server.Answer = null;
        await vm.DownloadCommand.ExecuteAsync(null);
        // The second run asks only for the rest of the file, from byte 50, instead of fetching it
        // again from the start.
        Assert.Contains("files/audio/Chumash/Bereishis/Bereishis%205770.mp3 from 50", _server.Requests);
        Assert.StartsWith("All done! 5 files are in", vm.ResultText);
        Assert.Equal(100, vm.ProgressValue);
    }

    [Fact]
    public async Task AFailedFileLeavesTheOthers()
    {
        var folder = Catalogue.NewFolder();
        using var vm = await _server.OpenAsync(folder);
        // Purim gets a 404 and Noach gets ten zero bytes with a success status, so each fails in
        // its own way. Every other request goes to the catalogue as usual.
        _server.Answer = r => r.RequestUri!.AbsolutePath.Contains("Purim")
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : r.RequestUri.AbsolutePath.Contains("Noach")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[10]) }
                : null;
        await vm.DownloadCommand.ExecuteAsync(null);

        Assert.True(vm.ResultIsProblem);
        var lines = vm.ResultText!.Split('\n');
        Assert.Equal(["3 files are complete.", "2 files could not be downloaded this time."], lines[..2]);
        Assert.Contains("Some files arrived with the wrong size. Press Download to fetch them again.", lines);
        Assert.Contains("The server does not have what was asked for (it may have moved). Please try again later.", lines);
        // Chumash loses Noach to the size check and Yomim Tovim loses Purim; the files that
        // downloaded correctly still count as here.
        Assert.Equal(["2 of 3 here", "1 of 2 here"], vm.Roots.Select(r => r.Here));
    }
}
