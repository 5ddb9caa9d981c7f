/*
 * Connects the main window to its MainViewModel. When the data context becomes a MainViewModel,
 * the window hands it a folder-picker function and a folder-opening function. It also starts or
 * stops a 400 ms timer that calls Tick whenever IsDownloading changes. On closing, SaveSettings
 * and then Cancel are called before the base handler runs.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Obrazo.Downloader.Gui.ViewModels;

namespace Obrazo.Downloader.Gui;

public sealed partial class MainWindow : Window
{
    /// <summary>Refreshes the progress display while a download runs.</summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public MainWindow()
    {
        InitializeComponent();
        // The tick does nothing when the data context is not a MainViewModel, so the timer can be
        // wired up before any view model exists.
        _timer.Tick += (_, _) => (DataContext as MainViewModel)?.Tick();
    }

    /// <summary>
    /// Hands the view model the folder picker and the file manager, and runs the progress timer
    /// only while a download is going.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context gets no delegates and no PropertyChanged handler.
        if (DataContext is not MainViewModel vm) return;

        vm.PickFolder = PickFolderAsync;
        vm.ShowFolder = ShowInFileManager;

        // The clock ticks only while there is something to say; an idle window stays silent.
        vm.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName != nameof(MainViewModel.IsDownloading)) return;
            if (vm.IsDownloading) _timer.Start();
            else _timer.Stop();
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Settings are saved before Cancel is called, and both run before base.OnClosing.
            vm.SaveSettings();
            vm.Cancel();
        }
        base.OnClosing(e);
    }

    private async Task<string?> PickFolderAsync(string? current)
    {
        // Start the dialog where the output folder already points.
        IStorageFolder? start = null;
        if (!string.IsNullOrWhiteSpace(current))
        {
            var existing = current;
            // Walks up to the nearest existing ancestor: for a missing C:\A\B it tries C:\A. If no
            // ancestor exists, the path ends up null and the dialog opens with no suggested start.
            while (!string.IsNullOrEmpty(existing) && !System.IO.Directory.Exists(existing))
                existing = System.IO.Path.GetDirectoryName(existing);
            if (!string.IsNullOrEmpty(existing))
                start = await StorageProvider.TryGetFolderFromPathAsync(existing);
        }

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Where should the shiurim be saved?",
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });

        // Only the first chosen folder is used. A cancelled dialog, or a folder with no local
        // path, yields null.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    private static void ShowInFileManager(string folder)
    {
        try
        {
            // Explorer is handed the folder as its argument, with no shell in between.
            using var p = Process.Start(new ProcessStartInfo("explorer.exe")
            {
                ArgumentList = { folder },
                UseShellExecute = false,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Opening the folder is a convenience; failing to do so is not reported.
        }
    }
}
