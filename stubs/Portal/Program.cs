// Stand-in for the web portal: serves a folder of files (its own www unless another is given) on
// 127.0.0.1 at the port given. Usage: Portal PORT [FOLDER]
using Microsoft.Extensions.FileProviders;

var folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "www"));
var portal = WebApplication.Create();
portal.UseFileServer(new FileServerOptions
{
    FileProvider = new PhysicalFileProvider(folder),
    StaticFileOptions = { ServeUnknownFileTypes = true }
});
portal.Run($"http://127.0.0.1:{args[0]}");
