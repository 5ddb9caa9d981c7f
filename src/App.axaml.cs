/*
 * Starts the desktop program: under a classic desktop lifetime, it builds the main view model from
 * the manifest source and the remembered settings, shows it in the main window, and starts
 * loading.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Obrazo.Downloader.Gui.ViewModels;

namespace Obrazo.Downloader.Gui;

public sealed class App : Application
{
    /// <summary>
    /// The manifest URL.
    /// </summary>
    public static string ManifestSource { get; set; } = "https://media.example/downloads/manifest.json";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainViewModel(ManifestSource, AppSettings.Load());
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            // The returned task is not awaited, so startup goes on while loading runs.
            viewModel.LoadAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
