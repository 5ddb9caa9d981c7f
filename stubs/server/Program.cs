/*
 * Stand-in for the media server that publishes the catalogue and the recordings: serves the
 * folder named first on the command line as static files (which answer Range requests) on
 * 127.0.0.1 at the port named second. Usage: dotnet run --project stubs/server -- <folder> <port>
 */
using Microsoft.Extensions.FileProviders;

var app = WebApplication.Create();
app.UseFileServer(new FileServerOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])),
    StaticFileOptions = { ServeUnknownFileTypes = true },
});
app.Run($"http://127.0.0.1:{args[1]}");
