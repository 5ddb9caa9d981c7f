/*
 * Loads a lecture catalogue, shows it as a tree of ticked recordings and selected versions, and
 * downloads the missing files into a chosen folder. LoadAsync parses the manifest and hands it to
 * Show, which builds the tree, restores saved ticks and versions, and starts ScanAsync. The scan
 * checks the folder on a worker thread, then UpdateDetails (per-node totals) and UpdateSummary
 * (overall totals, which also save settings) refresh the screen. DownloadAsync plans and checks
 * the files, then runs the downloader on the thread pool. The worker updates a shared RunCounters
 * that Tick copies to the screen, and the run ends with a summary and a fresh scan.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obrazo.Downloads.Core;

namespace Obrazo.Downloader.Gui.ViewModels;

/// <summary>
/// Everything the window shows: the catalogue, which versions and recordings are ticked, where
/// to put the files, and how the download is going.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns a new empty collection while no catalogue is loaded; Show raises a change for Roots
    /// after replacing _root so the tree view rebinds.
    /// </summary>
    public ObservableCollection<NodeViewModel> Roots =>
        _root?.Children ?? new ObservableCollection<NodeViewModel>();

    /// <summary>
    /// Show rebuilds this list for each manifest; the selected entries decide which file of each
    /// recording counts and gets downloaded.
    /// </summary>
    public ObservableCollection<VersionOption> Versions { get; } = new();

    // Up to six of the downloads running right now, for the list under the progress bar.
    public ObservableCollection<ActiveFileView> ActiveFiles { get; } = new();

    /// <summary>Opens the operating system's folder picker with the current folder, if any.</summary>
    public Func<string, Task<string?>>? PickFolder { get; set; }

    /// <summary>Opens the folder in the operating system's file manager.</summary>
    public Action<string>? ShowFolder { get; set; }

    // --- loading of the catalogue ---------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady))]
    public partial bool IsLoading { get; set; } = true;

    /// <summary>
    /// Null means the last load succeeded; LoadAsync sets it on a timeout or a manifest error.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady))]
    public partial string? LoadError { get; set; }

    /// <summary>
    /// True only after loading has ended without an error.
    /// </summary>
    public bool IsReady => !IsLoading && LoadError is null;

    // --- where and what --------------------------------------------------

    [ObservableProperty] public partial string Folder { get; set; }

    /// <summary>
    /// Split into words on spaces and passed to the tree's filter by OnSearchChanged.
    /// </summary>
    [ObservableProperty] public partial string Search { get; set; } = "";

    [ObservableProperty] public partial string SelectedText { get; set; } = "";

    [ObservableProperty] public partial string HereText { get; set; } = "";

    [ObservableProperty] public partial string ToDownloadText { get; set; } = "";

    [ObservableProperty] public partial string FreeText { get; set; } = "";

    /// <summary>
    /// Set by UpdateSummary when free space is below the bytes still to download plus a 200,000,000
    /// byte margin.
    /// </summary>
    [ObservableProperty] public partial string? SpaceWarning { get; set; }

    // --- downloading -------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(nameof(DownloadCommand), nameof(StopCommand))]
    public partial bool IsDownloading { get; set; }

    public bool IsIdle => !IsDownloading;

    /// <summary>False while nothing is chosen: the Download button is greyed out.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    public partial bool HasSomethingToDownload { get; set; }

    /// <summary>
    /// A percentage from 0 to 100, computed by Tick.
    /// </summary>
    [ObservableProperty] public partial double ProgressValue { get; set; }

    [ObservableProperty] public partial string ProgressText { get; set; } = "";

    [ObservableProperty] public partial string FilesText { get; set; } = "";

    [ObservableProperty] public partial string? ResultText { get; set; }

    /// <summary>True when <see cref="ResultText"/> describes something the user needs to fix.</summary>
    [ObservableProperty] public partial bool ResultIsProblem { get; set; }

    // --- the catalogue's state ---------------------------------------------

    private readonly TimeSpan _manifestTimeout;
    /// <summary>
    /// Passed as-is to ManifestParser and written to the log.
    /// </summary>
    private readonly string _manifestSource;
    /// <summary>
    /// Passed to AppSettings.Save; _settings holds the last values saved, which SaveSettings
    /// compares against.
    /// </summary>
    private readonly string? _settingsPath;
    private AppSettings _settings;
    private readonly HttpClient _http;
    private Manifest? _manifest;
    private NodeViewModel? _root;
    /// <summary>
    /// Reference equality, so only the exact ManifestFile objects of the current manifest that the
    /// last scan found at full size count as complete.
    /// </summary>
    private HashSet<ManifestFile> _complete = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Recordings with at least one file present in the folder, whatever its size.
    /// </summary>
    private HashSet<CatalogNode> _present = new();
    /// <summary>
    /// While true, node changes do not trigger UpdateSummary, so a bulk change is summed up once at
    /// the end.
    /// </summary>
    private bool _bulk;
    /// <summary>
    /// Free bytes on the folder's drive from the last scan; null when not known.
    /// </summary>
    private long? _free;
    /// <summary>
    /// Incremented by each ScanAsync so that only the newest scan's results are applied.
    /// </summary>
    private int _scanGeneration;
    private CancellationTokenSource? _cts;

    // What the worker thread reports to: read about twice a second by the window's clock.
    private RunCounters? _counters;
    /// <summary>
    /// Both are fixed when a run starts and serve as the denominators for Tick's percentages.
    /// </summary>
    private long _toDownload;
    private int _planCount;

    public MainViewModel(string manifestSource, AppSettings settings, HttpClient? http = null,
        string? settingsPath = null, TimeSpan? manifestTimeout = null)
    {
        // With no timeout given, the whole catalogue load may take 90 seconds.
        _manifestTimeout = manifestTimeout ?? TimeSpan.FromSeconds(90);
        _manifestSource = manifestSource;
        _settings = settings;
        _settingsPath = settingsPath;
        // With no client given, one is created here; Dispose disposes _http either way. The
        // version part falls back to "1" when the assembly has none.
        _http = http ?? HttpClients.Create(
            6,
            "ShiurimDownloader/" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1"));
        // _manifest is still null here, so the Folder change does not start a scan.
        Folder = settings.Folder ?? Texts.DefaultFolder();
    }

    // --- loading ------------------------------------------------------------

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            // The timeout covers the whole load, including the waits done through the Task.Delay
            // passed in. Its cancellation surfaces as OperationCanceledException, which is
            // reported as a timeout.
            using var timeout = new CancellationTokenSource(_manifestTimeout);
            var m = await ManifestParser.LoadAsync(_manifestSource, _http, Task.Delay, timeout.Token);
            Show(m);
        }
        catch (OperationCanceledException)
        {
            LoadError = Texts.ErrorMessage(ErrorKind.Timeout);
        }
        catch (ManifestException e)
        {
            LoadError = e.Message;
        }
        finally
        {
            // Cleared even on failure, so the error text shows in place of the spinner.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Puts <paramref name="m"/> on screen with the versions and recordings remembered earlier.
    /// The first start comes with everything ticked, so that downloading straight away gets
    /// something, not nothing.
    /// </summary>
    public void Show(Manifest m)
    {
        _bulk = true;                        // one recomputation at the end, not one per tick
        _manifest = m;
        // Each node reports its tick changes to OnNodeChanged.
        _root = new NodeViewModel(CatalogTree.Build(m), null, OnNodeChanged);
        OnPropertyChanged(nameof(Roots));

        Versions.Clear();
        // Saved version ids missing from the new manifest are dropped. If none remain, or none
        // were saved, only the manifest's first version is selected; for example, saved [a, x]
        // with versions a and b gives [a].
        var saved = _settings.Versions?.Where(id => m.Versions.Any(v => v.Id == id)).ToList();
        var selected = saved is { Count: > 0 } ? saved : new List<string> { m.Versions[0].Id };
        foreach (var v in m.Versions)
            Versions.Add(new VersionOption(v, OnVersionsChanged) { IsSelected = selected.Contains(v.Id) });

        // Null means nothing was ever saved, so everything gets ticked; a saved empty list leaves
        // everything unticked. Saved keys that no longer exist are skipped, and a saved folder key
        // ticks that folder as a whole.
        if (_settings.Checked is { } ticked)
        {
            // Keys are matched ordinally, so differences in case do not match.
            var byKey = _root.Descendants().ToDictionary(n => n.Node.Key, StringComparer.Ordinal);
            foreach (var key in ticked)
                if (byKey.TryGetValue(key, out var node))
                    node.SetDown(true);
        }
        else
        {
            _root.SetDown(true);             // first start: something to download right away
        }

        // Folder states are recomputed once after all ticks. ScanAsync is not awaited: its results
        // arrive later and call UpdateDetails again.
        _root.RecomputeDown();
        _bulk = false;
        UpdateDetails();
        ScanAsync();
    }

    // --- recordings and versions -------------------------------------------

    private IReadOnlyList<string> SelectedVersions =>
        Versions.Where(v => v.IsSelected).Select(v => v.Id).ToList();

    /// <summary>
    /// Only recordings ticked outright; partly ticked folders contribute through their ticked
    /// recordings.
    /// </summary>
    private IEnumerable<CatalogNode> TickedRecordings =>
        _root?.Descendants().Where(n => n.IsRecording && n.IsChecked == true).Select(n => n.Node)
        ?? Array.Empty<CatalogNode>();

    /// <summary>
    /// Ticks change only the overall totals, not per-node sizes, so UpdateSummary is enough here.
    /// </summary>
    private void OnNodeChanged(NodeViewModel _)
    {
        if (!_bulk)
            UpdateSummary();
    }

    private void OnVersionsChanged()
    {
        // Each VersionOption ticks itself when it is built, while Show is still running.
        if (_bulk || _root is null)
            return;
        // A different version set changes every node's size and "here" marker, so the full Measure
        // runs.
        UpdateDetails();
    }

    [RelayCommand]
    private void SelectAll() => Bulk(r => r.SetDown(true));

    [RelayCommand]
    private void SelectNone() => Bulk(r => r.SetDown(false));

    /// <summary>
    /// Ticks exactly the recordings that are already in the chosen folder, unticking all the
    /// others. This is the user's answer to "please just get me what I am missing" no
    /// matter how it was copied across before.
    /// </summary>
    [RelayCommand]
    private void SelectWhatIsHere() => Bulk(r =>
    {
        // Uses _present, so a recording with only a partial or wrong-sized file still counts as
        // here and gets ticked.
        foreach (var x in r.Descendants().Where(n => n.IsRecording))
            x.SetDown(_present.Contains(x.Node));
    });

    /// <summary>
    /// Ticking goes through SetDown with _bulk set, then folder states are recomputed and the
    /// summary updated once.
    /// </summary>
    private void Bulk(Action<NodeViewModel> change)
    {
        if (_root is null)
            return;
        _bulk = true;
        change(_root);
        _root.RecomputeDown();
        _bulk = false;
        UpdateSummary();
    }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (PickFolder is null)
            return;
        var path = await PickFolder(Folder);
        // A blank or cancelled pick keeps the current folder; a new one triggers OnFolderChanged
        // and a rescan.
        if (!string.IsNullOrWhiteSpace(path))
            Folder = path;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        var folder = CleanFolder();
        if (folder is not null && Directory.Exists(folder))
            ShowFolder?.Invoke(folder);
    }

    /// <summary>
    /// Returns null for a blank box or a path that Folders.CleanFolder rejects with one of these
    /// three exceptions; other exceptions propagate.
    /// </summary>
    private string? CleanFolder()
    {
        if (string.IsNullOrWhiteSpace(Folder))
            return null;
        try { return Folders.CleanFolder(Folder); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    partial void OnFolderChanged(string value)
    {
        // Before a catalogue is loaded there is nothing to scan; Show starts the first scan.
        if (_manifest is not null)
            ScanAsync();
    }

    partial void OnSearchChanged(string value)
    {
        if (_root is null)
            return;
        // For example, "  daf  yomi " gives ["daf", "yomi"]; an empty search also collapses every
        // node again.
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _root.Filter(words);
        if (words.Length == 0)
            foreach (var n in _root.Descendants())
                n.IsExpanded = false;
    }

    // --- what is already in the chosen folder --------------------------------

    /// <summary>
    /// Counts what is already there. Runs when the catalogue has loaded, whenever the folder
    /// changes and after each download; checked with a generation in case a new scan is
    /// requested before this one has finished.
    /// </summary>
    public async Task ScanAsync()
    {
        if (_manifest is not { } m || _root?.Node is not { } root)
            return;
        // If scan 1 is still running when the folder changes, scan 2 takes generation 2; when scan
        // 1 finishes later, 1 differs from 2, so its results are dropped.
        var generation = ++_scanGeneration;
        var folder = CleanFolder();
        // The file checks run on the thread pool; only the three results are applied after the
        // await.
        var (complete, present, free) = await Task.Run(() => Scan(m, root, folder));
        if (generation != _scanGeneration)
            return;                          // an older scan has got there later
        _complete = complete;
        _present = present;
        _free = free;
        UpdateDetails();
    }

    private static (HashSet<ManifestFile> complete, HashSet<CatalogNode> present, long? free) Scan(
        Manifest m, CatalogNode root, string? folder)
    {
        var complete = new HashSet<ManifestFile>(ReferenceEqualityComparer.Instance);
        var present = new HashSet<CatalogNode>();
        // A missing folder gives empty sets, but free space is still asked for the path so the
        // summary can show it.
        if (folder is null || !Directory.Exists(folder))
            return (complete, present, folder is null ? null : Folders.FreeSpace(folder));

        foreach (var recording in root.Recordings())
        foreach (var f in recording.Files.Values)
        {
            FileInfo info;
            // A path that SafePath.Join rejects is skipped and counts neither as present nor as
            // complete.
            try { info = new FileInfo(SafePath.Join(folder, f.Path)); }
            catch (ArgumentException) { continue; }    // cannot be one of our files
            if (!info.Exists)
                continue;
            present.Add(recording);
            // f.Size is nullable, so a file whose size the manifest leaves out is never counted as
            // complete.
            if (info.Length == f.Size)
                complete.Add(f);
        }
        return (complete, present, Folders.FreeSpace(folder));
    }

    private void UpdateDetails()
    {
        if (_root is null)
            return;
        var versions = SelectedVersions;
        Measure(_root, versions);
        UpdateSummary();
    }

    /// <summary>
    /// Totals and "here" markers for every folder and recording of the open catalogue:
    /// returns (recordings offering at least one selected version, their bytes in the version
    /// the user actually gets, how many of them are already complete in the chosen folder).
    /// </summary>
    private (int Recordings, long Size, int Here) Measure(NodeViewModel n, IReadOnlyList<string> versions)
    {
        if (n.IsRecording)
        {
            // Takes the recording's file for each selected version it offers; unknown sizes count
            // as 0. For example, versions [audio, video] with only a complete 50 MB audio file
            // gives (1, 50 MB, 1).
            var files = versions.Select(v => n.Node.Files.GetValueOrDefault(v)).OfType<ManifestFile>().ToList();
            var chosen = files.Sum(f => f.Size ?? 0);
            // "Here" requires every chosen file to be complete; a recording with no file in the
            // selected versions is never here.
            n.IsHere = files.Count > 0 && files.All(_complete.Contains);
            n.Detail = files.Count == 0 ? "not in this version" : Texts.Size(chosen);
            n.Here = n.IsHere ? "✓ here" : "";
            return (files.Count > 0 ? 1 : 0, chosen, n.IsHere ? 1 : 0);
        }

        int recordings = 0, here = 0;
        long size = 0;
        // A folder sums its children recursively; with 3 of 5 recordings here it shows "3 of 5
        // here", with 5 of 5 "✓ all here", and with none a blank.
        foreach (var child in n.All)
        {
            var (r, s, h) = Measure(child, versions);
            recordings += r;
            size += s;
            here += h;
        }
        n.Detail = $"{Texts.Count(recordings, "recording", "recordings")}, {Texts.Size(size)}";
        n.Here = here == 0 ? "" : here == recordings ? "✓ all here"
            : string.Create(CultureInfo.InvariantCulture, $"{here:#,0} of {recordings:#,0} here");
        return (recordings, size, here);
    }

    private void UpdateSummary()
    {
        if (_manifest is null)
            return;

        var versions = SelectedVersions;
        var ticked = TickedRecordings.ToList();

        // What each version would cost if that is the one chosen, for the picker above it.
        foreach (var v in Versions)
            v.Size = Texts.Size(ticked.Sum(r => r.Files.GetValueOrDefault(v.Id)?.Size ?? 0));

        // One file per ticked recording and selected version that it offers, so two selected
        // versions can give two files per recording.
        var files = ticked.SelectMany(r => versions.Select(v => r.Files.GetValueOrDefault(v)))
            .OfType<ManifestFile>().ToList();
        var total = Selection.Sum(files);
        var already = Selection.Sum(files.Where(_complete.Contains));
        // Files not yet complete count in full here, even when part of them is already on disk.
        var toDownload = total.Bytes - already.Bytes;

        SelectedText = versions.Count == 0
            ? "Choose at least one version."
            : $"{Texts.Count(total.Files, "file", "files")} chosen, {Texts.Size(total.Bytes)}";
        HereText = already.Files == 0
            ? "None of them are in the folder yet."
            : $"{Texts.Count(already.Files, "file is", "files are")} already in the folder.";
        ToDownloadText = total.Files == 0
            ? ""
            : toDownload == 0 ? "Everything chosen is already here."
            : $"To download: {Texts.Size(toDownload)}";
        FreeText = _free is { } free ? $"Free space on that drive: {Texts.Size(free)}" : "";
        // For example, 1,000,000,000 bytes free and 900,000,000 to download need 1,100,000,000, so
        // the warning asks for about 100,000,000 more.
        SpaceWarning = _free is { } f && f < toDownload + 200_000_000
            ? $"There is not enough free space on that drive: it needs about {Texts.Size(toDownload + 200_000_000 - f)} more. Choose less, or another folder (for example on a USB drive)."
            : null;
        HasSomethingToDownload = total.Files > 0;
        // Every summary update also persists the choices, and SaveSettings writes only when they
        // changed.
        SaveSettings();
    }

    // --- downloading ----------------------------------------------------------

    private bool CanDownload() => HasSomethingToDownload && !IsDownloading;

    /// <summary>
    /// Order: clean and prepare the folder, plan the files, check what is complete, check space,
    /// then run and report.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        if (_manifest is null)
            return;
        ResultText = null;

        var folder = CleanFolder();
        if (folder is null)
        {
            Problem("Please choose a folder to save the shiurim in.");
            return;
        }
        // Setting the cleaned path starts a rescan through OnFolderChanged when it differs from
        // the text typed.
        Folder = folder;                     // the box shows the exact path

        // Folders.Prepare writes to the log before log.Open attaches it to the folder.
        using var log = new FileLog();
        log.Write($"start: ShiurimDownloader {typeof(MainViewModel).Assembly.GetName().Version} on {Environment.OSVersion}");
        if (Folders.Prepare(folder, log) is { } error)
        {
            Problem(Texts.ErrorMessage(error) + "\n\nFolder: " + folder);
            return;
        }
        log.Open(folder);
        log.Write($"folder: {folder}; manifest {_manifestSource}, generated {_manifest.GeneratedAt}");

        var versions = SelectedVersions;
        var files = CatalogTree.Files(_manifest, TickedRecordings, versions);
        IReadOnlyList<PlannedFile> plan;
        // LocalFiles.Plan rejects manifest paths with ArgumentException; the detail goes to the
        // log and the user gets a general message.
        try { plan = LocalFiles.Plan(folder, files); }
        catch (ArgumentException e)
        {
            log.Write("unsafe path in manifest: " + e.Message);
            Problem("The list of shiurim could not be read. Please try again later.");
            return;
        }
        // The same store feeds the check and the downloader, and it is saved in the finally block
        // even after failure or cancellation.
        var verified = VerifiedStore.Load(folder);
        var check = LocalFiles.Check(plan, verified);
        var free = Folders.FreeSpace(folder);
        log.Write($"selected {plan.Count} files in versions {string.Join(",", versions)}; total {check.Total.Bytes}, complete {check.Complete.Bytes}, partial {check.PartialBytes}, free {free}");

        // Uses the same 200,000,000 byte margin, but with the freshly checked byte count, which
        // can differ from the on-screen estimate.
        if (free is { } freeBytes && freeBytes < check.BytesToDownload + 200_000_000)
        {
            Problem("There is not enough free space on this drive. It needs about "
                + Texts.Size(check.BytesToDownload + 200_000_000 - freeBytes) + " more.\n"
                + "Free some space, choose less, or choose another folder (for example on a USB drive).");
            return;
        }
        SaveSettings();

        // A fresh RunCounters per run; Tick reads it from the UI side while the worker writes it.
        _counters = new RunCounters();
        _toDownload = check.BytesToDownload;
        _planCount = plan.Count;
        _cts = new CancellationTokenSource();
        IsDownloading = true;
        // An initial Tick resets the progress display before the first report.
        Tick();

        RunResult result;
        try
        {
            var runner = new DownloadRunner(new FileDownloader(_http, verified, log), log);
            // Copied into locals because the finally block disposes _cts and sets it to null.
            var counters = _counters;
            var token = _cts.Token;
            result = await Task.Run(() => runner.RunAsync(plan, 6, counters, token));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.Write($"UNEXPECTED: {e}");
            Problem("Something went wrong. Please press Download again."
                + (log.Path is null ? "" : "\nDetails for whoever helps you are in " + log.Path));
            return;
        }
        finally
        {
            // The final Tick shows the last numbers before IsDownloading turns false, which
            // re-enables Download and disables Stop.
            verified.Save();
            Tick();
            IsDownloading = false;
            ActiveFiles.Clear();
            _cts.Dispose();
            _cts = null;
        }
        Summarize(result, folder, log.Path);
        // Rescanning refreshes the "here" markers and totals with the newly downloaded files.
        await ScanAsync();
    }

    /// <summary>
    /// Only requests cancellation; the runner decides how to stop, and Summarize reports a
    /// cancelled run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDownloading))]
    private void Stop() => _cts?.Cancel();

    /// <summary>
    /// Cancels like Stop, but without the command's check that a download is running.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>Copies the worker's numbers into what the boxes show; called about twice a second.</summary>
    public void Tick()
    {
        // Does nothing until the first download starts.
        if (_counters is not { } c)
            return;
        var s = c.Snapshot();
        // Progress is by bytes, capped at 100 because the bytes received can pass the estimate.
        // With nothing to download it is by files, so 30 of 120 files gives 25; an empty plan
        // gives 100.
        ProgressValue = _toDownload > 0 ? Math.Min(100, 100.0 * s.BytesReceived / _toDownload)
            : _planCount == 0 ? 100 : 100.0 * s.FilesFinished / _planCount;

        var speed = new List<string> { Texts.Size(s.BytesReceived) + " of " + Texts.Size(_toDownload) };
        // Speed and time left show only above 1000 bytes per second; for example, 50,000,000 bytes
        // left at 1,000,000 per second gives about 50 seconds.
        if (s.BytesPerSecond > 1000)
            speed.Add(Texts.Size((long)s.BytesPerSecond) + "/s");
        var left = _toDownload - s.BytesReceived;
        if (s.BytesPerSecond > 1000 && left > 0)
            speed.Add("about " + Texts.Duration(TimeSpan.FromSeconds(left / s.BytesPerSecond)) + " left");
        ProgressText = string.Join("  ·  ", speed);

        FilesText = string.Create(CultureInfo.InvariantCulture, $"{s.FilesFinished:#,0} of {_planCount:#,0} files checked or downloaded")
            + (s.FilesFailed > 0 ? ", " + Texts.Count(s.FilesFailed, "problem", "problems") : "");

        // At most six rows show a name without extension and a percentage of the file's length (0
        // while the length is unknown); the status is hidden while it is "downloading" or empty.
        var active = s.Active.Take(6).Select(a => new ActiveFileView(
            Path.GetFileNameWithoutExtension(a.File.FullPath),
            a.Length is { } n and > 0 ? 100.0 * a.BytesOnDisk / n : 0,
            a.Status is "downloading" or "" ? "" : a.Status)).ToList();
        // The list is rebuilt on each tick, not updated in place.
        ActiveFiles.Clear();
        foreach (var f in active)
            ActiveFiles.Add(f);
    }

    private void Summarize(RunResult r, string folder, string? logPath)
    {
        // Files already complete before the run count as done too.
        var done = r.Downloaded + r.AlreadyComplete;
        if (r.AllDone)
        {
            ResultIsProblem = false;
            ResultText = $"All done! {Texts.Count(done, "file is", "files are")} in {folder}.\n"
                + "To get new shiurim later, open this program again and press Download.";
            return;
        }
        if (r.Cancelled)
        {
            ResultIsProblem = false;
            ResultText = $"Stopped. {Texts.Count(done, "file is", "files are")} complete; nothing was lost. Press Download to continue where it stopped.";
            return;
        }

        // Otherwise the run is a problem: the text lists a fatal error if any and one message per
        // distinct failure kind.
        var lines = new List<string> { Texts.Count(done, "file is", "files are") + " complete." };
        if (r.Fatal is { } fatal)
            lines.Add("The download stopped. " + Texts.ErrorMessage(fatal.Kind));
        if (r.Failed.Count > 0)
        {
            lines.Add(Texts.Count(r.Failed.Count, "file", "files") + " could not be downloaded this time.");
            foreach (var kind in r.Failed.Select(x => x.Kind).Distinct())
                lines.Add(Texts.ErrorMessage(kind));
        }
        lines.Add("Everything already downloaded is kept. Press Download to finish.");
        if (logPath is not null)
            lines.Add("Details are in " + logPath);
        Problem(string.Join("\n", lines));
    }

    private void Problem(string text)
    {
        ResultIsProblem = true;
        ResultText = text;
    }

    // --- settings ---------------------------------------------------------------

    /// <summary>
    /// Saves what is ticked and the versions and folder chosen, but only when they differ from
    /// what was saved last, so the settings match the screen.
    /// </summary>
    public void SaveSettings()
    {
        // With no catalogue tree there is nothing to save.
        if (_root is null)
            return;
        var ticked = new List<string>();
        Collect(_root, ticked);
        var current = new AppSettings { Folder = Folder, Versions = SelectedVersions, Checked = ticked };
        // Same is false when either list is null, so settings that have never saved a list are
        // always written.
        if (current.Folder == _settings.Folder
            && Same(current.Versions, _settings.Versions)
            && Same(current.Checked, _settings.Checked))
            return;
        _settings = current;
        _settings.Save(_settingsPath);
    }

    private static bool Same(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
        a is not null && b is not null && a.SequenceEqual(b);

    /// <summary>
    /// Folder keys whose every recording is ticked, and the recordings themselves one by one.
    /// Structural, so that when a new shiur is added in a folder the user has left (all of)
    /// ticked, the new one is ticked too — he does not have to come back for it.
    /// </summary>
    private static void Collect(NodeViewModel n, List<string> keys)
    {
        // A fully ticked child is saved by its own key, without its contents; a partly ticked one
        // is searched further; an unticked one is skipped. For example, a folder with 3 of 3
        // recordings ticked gives one key, and 2 of 3 gives the two recording keys.
        foreach (var child in n.All)
            if (child.IsChecked == true)
                keys.Add(child.Node.Key);
            else if (child.IsChecked is null)
                Collect(child, keys);     // ticked in parts, not as a whole
    }

    public void Dispose()
    {
        _cts?.Dispose();
        // The client is disposed even when the caller supplied it.
        _http.Dispose();
    }
}
