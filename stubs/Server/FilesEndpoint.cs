// Stand-in for the backend's installer downloads (GET /files/<name>), the target of an
// AutoUpdateOptions.DownloadLink: any file in the data file's folder.
namespace SelvaLin.Stubs.Server
{
    public static class FilesEndpoint
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/files/{name}", (string name, DataFile data) =>
            {
                var path = Path.Combine(data.Folder, Path.GetFileName(name));
                return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
            });
        }
    }
}
