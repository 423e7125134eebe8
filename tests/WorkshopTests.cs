/*
 * Runs the workshop download-and-install path against an HttpListener that serves in-memory zip
 * files on a free loopback port. It checks the install folder, the progress reports and the two
 * metadata records on success. On a missing or corrupt archive, it checks that neither a folder
 * nor a record remains.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Haruspis.Models;
using Haruspis.Services;

namespace Haruspis.Tests;

/// <summary>
/// The workshop's download and install through ModDownloadService and ModInstallService against a
/// loopback file server.
/// </summary>
public class WorkshopTests
{
    /// <summary>
    /// Builds a zip in memory from name and text pairs.
    /// </summary>
    private static byte[] ZipBytes(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written.
        // MemoryStream.ToArray still works once the stream is closed.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // Each writer is disposed before the next entry is created, because Create mode
                // allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Goes through the real card-to-entry mapping, so fields such as Game come from the game code.
    /// For "hw1", that gives "Halo Wars 1", as asserted later.
    /// </summary>
    private static ModEntry WorkshopEntry(string downloadUrl) =>
        new SupabaseMappingService(new SupabaseOptions()).MapWorkshopModCardToEntry(new SupabaseWorkshopModCard
        {
            ModId = Guid.NewGuid(),
            ModName = "Workshop Mod",
            GameCode = "hw1",
            PlatformName = "Steam",
            CreatorDisplayName = "Maker",
            LatestReleaseVersion = "1.2.0",
            LatestReleaseDownloadUrl = downloadUrl,
        });

    /// <summary>
    /// Records each report on the calling thread, unlike Progress&lt;T&gt;, so every report is in
    /// the list by the time the awaited call returns.
    /// </summary>
    private sealed class SyncProgress : IProgress<double>
    {
        public List<double> Reports { get; } = new();
        public void Report(double value) => Reports.Add(value);
    }

    /// <summary>
    /// Serves the given files on 127.0.0.1 and answers 404 for any other path.
    /// </summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FileServer(Dictionary<string, byte[]> files)
        {
            // Port 0 makes the system choose a free port. The probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Serves one request at a time until the listener is closed. Dispose ends the loop
            // through the caught exceptions.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                    {
                        return;
                    }

                    // The URL path keeps its leading slash, so "/release.zip" is trimmed to match
                    // the "release.zip" key.
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task WorkshopRelease_IsDownloadedInstalledAndRecorded()
    {
        using var server = new FileServer(new() { ["release.zip"] = ZipBytes(("ModData/data/a.xml", "<a/>")) });
        var modsRoot = TestEnvironment.NewFolder("workshop-mods");
        var entry = WorkshopEntry(server.BaseUrl + "release.zip");
        var progress = new SyncProgress();

        entry.InstallPath = await new ModDownloadService(new HttpClient())
            .DownloadAndInstallAsync(new ModInstallService(), entry, modsRoot, "Steam", progress, CancellationToken.None);

        Assert.Equal(Path.Combine(modsRoot, "Workshop Mod"), entry.InstallPath);
        Assert.Equal("<a/>", File.ReadAllText(Path.Combine(entry.InstallPath, "ModData", "data", "a.xml")));
        Assert.Equal(100, progress.Reports.Last());
        // The reports must never decrease: sorted, they equal the order they arrived in.
        Assert.Equal(progress.Reports.Order(), progress.Reports);

        // The record the window's PersistInstalledMod writes: the app's copy and the one beside the mod.
        var metadata = new ModMetadataService();
        // Saves a clone, as the window does. The assertions then check both the app's own copy and
        // the haruspis-mod.hmd file beside the mod.
        metadata.Save(entry.Clone());
        var record = Assert.Single(metadata.LoadInstalledMods(), m => m.Id == entry.Id);
        Assert.Equal((entry.InstallPath, "1.2.0", "Halo Wars 1"), (record.InstallPath, record.Version, record.Game));
        Assert.Equal(entry.Id, metadata.TryLoadFromFile(Path.Combine(entry.InstallPath, "haruspis-mod.hmd"))?.Id);
    }

    [Theory]
    [InlineData("missing.zip", false)]
    [InlineData("broken.zip", false)]
    [InlineData("broken.zip", true)]
    public async Task FailedDownloadOrInstall_LeavesNoFolder(string file, bool overAnInstall)
    {
        // The archive's directory is intact but its entry's deflate data is not, so unpacking
        // fails after the mod's folder was created.
        var broken = ZipBytes(("ModData/data/a.xml", new string('x', 4096)));
        // Following the ZIP local header layout, this indexes 30 fixed bytes plus the first
        // entry's name and extra-field lengths. That reaches the first byte of its compressed
        // data, which is then overwritten.
        broken[30 + BitConverter.ToUInt16(broken, 26) + BitConverter.ToUInt16(broken, 28)] = 0xFF;
        using var server = new FileServer(new() { ["broken.zip"] = broken, ["release.zip"] = ZipBytes(("ModData/data/a.xml", "<a/>")) });
        var modsRoot = TestEnvironment.NewFolder("workshop-fail");
        var entry = WorkshopEntry(server.BaseUrl + "release.zip");
        // Installs a good copy first, so the failing update must also remove the existing folder
        // for modsRoot to end up empty.
        if (overAnInstall)
        {
            // An update replaces the old copy, so a failed one must not leave a half-unpacked folder in its place.
            await new ModDownloadService(new HttpClient())
                .DownloadAndInstallAsync(new ModInstallService(), entry, modsRoot, "Steam", null, CancellationToken.None);
        }

        // "missing.zip" gets a 404 from the server, and "broken.zip" fails while unpacking.
        entry.DownloadUrl = server.BaseUrl + file;

        await Assert.ThrowsAnyAsync<Exception>(() => new ModDownloadService(new HttpClient())
            .DownloadAndInstallAsync(new ModInstallService(), entry, modsRoot, "Steam", null, CancellationToken.None));

        // Passing needs an empty modsRoot and no saved record for this entry's id.
        Assert.Empty(Directory.GetFileSystemEntries(modsRoot));
        Assert.DoesNotContain(new ModMetadataService().LoadInstalledMods(), m => m.Id == entry.Id);
    }
}
