/*
 * The start: the first command-line argument, when given, is the manifest URL; then App runs
 * under the classic desktop lifetime.
 */
using Avalonia;

namespace Obrazo.Downloader.Gui;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0)
            App.ManifestSource = args[0];
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
