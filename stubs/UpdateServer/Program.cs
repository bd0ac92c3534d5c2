// Stand-in for the VDM update server, which can't be had here: it serves the three routes that
// MainWindow calls from a release folder given as --release FOLDER, read anew on every request.
var app = WebApplication.Create(args);
string release = Path.GetFullPath(app.Configuration["release"] ?? throw new ArgumentException("--release FOLDER is required"));

app.MapGet("/api/Update/Version", () => File.ReadAllText(Path.Combine(release, "version.txt")).Trim());
app.MapGet("/api/Update/Download", () => Results.File(Path.Combine(release, "VDMManager.zip"), "application/zip"));
app.MapGet("/api/Update/DownloadUpdate", () => Results.File(Path.Combine(release, "VDMUpdate.zip"), "application/zip"));

app.Run(app.Configuration["urls"] ?? "http://localhost:5000");
