/*
 * Tests the app's services against real files and a loopback HTTP server: preferences, playtime,
 * local mod scanning, checksum reports, player colours, workshop catalogues, database record
 * mapping and command-line parsing. Persisted state goes under TestEnvironment's data home and
 * fresh folders, not the user's own data. Round-trip tests write with one service instance and
 * read with a new one, so a pass shows the data went through storage rather than staying in
 * memory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Haruspis.Models;
using Haruspis.Services;
using Serilog.Events;
using Color = Windows.UI.Color;

namespace Haruspis.Tests;

public class PreferencesAndPlaytimeTests
{
    [Fact]
    public void PreferencesSaved_AreLoadedBackByANewService()
    {
        // An explicit offset makes the equality check below compare one exact instant.
        var sent = DateTimeOffset.Parse("2025-01-02T03:04:05+00:00");
        new PreferencesService().Save(new Preferences
        {
            PlaysHaloWars1 = true,
            ModsPath = "/mods",
            LastLookingToPlaySentAtUtc = sent,
            InstalledMods = { new ModEntry { Id = "m1", Name = "One", Game = "Halo Wars 1", Flags = ["Local"] } }
        });

        // A fresh instance has nothing cached, so these values can only come from the saved store.
        var loaded = new PreferencesService().Load();
        Assert.True(loaded.PlaysHaloWars1);
        Assert.Equal("/mods", loaded.ModsPath);
        Assert.Equal(sent, loaded.LastLookingToPlaySentAtUtc);
        var mod = Assert.Single(loaded.InstalledMods);
        // The entry was saved without setting IsInstalled, and the catalogue test below shows the
        // default is false, so true here means loading marks stored installed mods as installed.
        Assert.Equal(("m1", "One", "Local", true), (mod.Id, mod.Name, mod.Flags.Single(), mod.IsInstalled));
    }

    [Fact]
    public void LegacyPreferencesXml_IsTakenOverIntoTheStore()
    {
        var store = AppPaths.GetFilePath("preferences.hpr");
        // This guard runs before File.Delete, so the delete can only ever touch test data.
        Assert.StartsWith(TestEnvironment.DataHome, store);
        // With no store present, Load has to fall back to the legacy XML file written next.
        File.Delete(store);
        File.WriteAllText(AppPaths.GetFilePath("preferences.xml"),
            "<preferences><welcomeSeen>true</welcomeSeen><modsPath>/legacy</modsPath></preferences>");

        var loaded = new PreferencesService().Load();

        Assert.True(loaded.WelcomeSeen);
        Assert.Equal("/legacy", loaded.ModsPath);
        // Reading the store directly proves the legacy values were written into it, not just
        // returned.
        Assert.Contains("/legacy", ObfuscatedFileStore.LoadXml(store));
    }

    [Fact]
    public void PlaySession_IsKeptAcrossANewInstance()
    {
        // A new id keeps sessions from earlier runs out of the total.
        var id = Guid.NewGuid().ToString();
        new PlaytimeService().AddPlaySession(id, TimeSpan.FromMinutes(95.5));

        var playtime = new PlaytimeService().GetPlaytime(id);
        // 95.5 minutes must come back exactly, so fractional minutes survive storage.
        Assert.Equal(TimeSpan.FromMinutes(95.5), playtime.TotalPlaytime);
        Assert.NotNull(playtime.LastPlayed);
    }
}

public class LocalModScannerTests
{
    [Fact]
    public async Task Scan_MatchesTheCatalogueByMetadata_AndReportsAHandMadeFolder()
    {
        var mods = TestEnvironment.NewFolder("scan");
        // The folder is named "renamed", unlike either catalogue name, so a match can only come
        // from the metadata saved for this path.
        var matched = Directory.CreateDirectory(Path.Combine(mods, "renamed", "data")).Parent!.FullName;
        // The name and version are expected to be split from the folder name "Hand Made-v0.3" into
        // "Hand Made" and "v0.3".
        var handMade = Directory.CreateDirectory(Path.Combine(mods, "Hand Made-v0.3", "pkg")).Parent!.FullName;
        File.WriteAllText(Path.Combine(handMade, "pkg", "x.pkg"), "pkg");
        var installedPath = Directory.CreateDirectory(Path.Combine(mods, "Installed Mod", "ModData")).Parent!.FullName;
        // Listing this folder as already installed is what keeps it out of the scan results.
        var installed = new ModEntry { Id = "installed", Name = "Installed Mod", Game = "Halo Wars 1", InstallPath = installedPath };
        var metadata = new ModMetadataService();
        var cat = Guid.NewGuid().ToString();
        // The saved metadata records an old name and installed version 1.1 for the matched folder.
        metadata.Save(new ModEntry { Id = cat, Name = "Old name", Game = "Halo Wars 1", InstallPath = matched, InstalledVersion = "1.1" });
        var catalogue = new ModEntry { Id = cat, Name = "Cool Mod", Game = "Halo Wars 1", Version = "2.0" };

        var found = await new LocalModScanner(metadata).ScanAsync(mods, [catalogue], [installed]);

        // The folder of a mod already installed is skipped.
        Assert.Equal(2, found.Count);

        var match = found.Single(m => m.Id == cat);
        // The name and Version come from the catalogue, while InstalledVersion 1.1 comes from the
        // saved metadata.
        Assert.Equal(("Cool Mod", "1.1", "2.0", matched), (match.Name, match.InstalledVersion, match.Version, match.InstallPath));
        Assert.EndsWith("haruspis-mod.hmd", match.MetadataPath);
        // The catalogue entry passed in is left unchanged; the result is a separate entry.
        Assert.False(catalogue.IsInstalled);
        var local = found.Single(m => m.Id != cat);
        // An unmatched folder gets a generated id that starts with "local-".
        Assert.StartsWith("local-", local.Id);
        Assert.Equal(("Hand Made", "Halo Wars 2", "v0.3", "Local", handMade, true),
            (local.Name, local.Game, local.InstalledVersion, local.Flags.Single(), local.InstallPath, local.IsInstalled));
        Assert.Contains(metadata.LoadInstalledMods(), m => m.Id == cat);
    }
}

public class ManifestChecksumServiceTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so this service is never shared between
    /// tests.
    /// </summary>
    private readonly ManifestChecksumService _service = new();

    [Fact]
    public async Task ModReport_HashesTheModDataFilesInPathOrder()
    {
        var folder = TestEnvironment.NewFolder("sum");
        Directory.CreateDirectory(Path.Combine(folder, "ModData", "sub"));
        File.WriteAllText(Path.Combine(folder, "ModData", "sub", "b.txt"), "abc");
        // An empty file is still listed and hashed, not skipped.
        File.WriteAllText(Path.Combine(folder, "ModData", "a.txt"), "");

        var report = await _service.BuildModReportAsync(new ModEntry { Id = "m", InstallPath = folder });

        Assert.Null(report.Error);
        Assert.Equal(Path.Combine(folder, "ModData"), report.RootPath);
        // Paths are relative to ModData, use forward slashes and come sorted, so a.txt comes
        // before sub/b.txt.
        Assert.Equal(["a.txt", "sub/b.txt"], report.Files.Select(f => f.RelativePath));
        // Files[1] is sub/b.txt after sorting.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", report.Files[1].Hash);
        // The aggregate hash is 40 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{40}$", report.AggregateHash);
    }

    [Theory]
    [InlineData(true, "No files were found under the mod folder.")]
    [InlineData(false, "Mod install path not found.")]
    public async Task ModReport_OfAnEmptyOrMissingFolder_CarriesOnlyAnError(bool exists, string error)
    {
        // A subfolder of a fresh folder, so it exists only when the theory creates it.
        var folder = Path.Combine(TestEnvironment.NewFolder("sum-empty"), "mod");
        if (exists)
        {
            Directory.CreateDirectory(folder);
        }

        var report = await _service.BuildModReportAsync(new ModEntry { Id = "m", InstallPath = folder });

        Assert.Equal(error, report.Error);
        Assert.Empty(report.Files);
        Assert.Null(report.AggregateHash);
    }

    [Fact]
    public async Task ManifestReport_HashesListedFolders_AndIsSavedAsJson()
    {
        var folder = TestEnvironment.NewFolder("manifest");
        var absolute = Directory.CreateDirectory(Path.Combine(folder, "abs")).FullName;
        File.WriteAllText(Path.Combine(absolute, "a.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(folder, "rel"));
        var manifest = Path.Combine(folder, "ModManifest.txt");
        // The manifest holds a quoted absolute path, a blank line that is skipped, a path relative
        // to the manifest's folder, and a folder that does not exist.
        File.WriteAllLines(manifest, [$"\"{absolute}\"", "", "rel", "gone"]);
        var missing = Path.Combine(folder, "none.txt");

        // Only two manifests come back, so the upper-cased copy of the first path counts as a
        // duplicate and is dropped.
        var report = await _service.BuildReportAsync([manifest, missing, manifest.ToUpperInvariant()]);
        var output = Path.Combine(folder, "out", "report.json");
        // The "out" folder is never created here, so saving must create it.
        await _service.SaveReportAsync(output, report);

        Assert.Equal(2, report.Manifests.Count);
        var dirs = report.Manifests[0].Directories;
        // "rel" and "gone" resolve against the manifest's own folder; the missing one is still
        // listed, but with an error.
        Assert.Equal([absolute, Path.Combine(folder, "rel"), Path.Combine(folder, "gone")], dirs.Select(d => d.DirectoryPath));
        // a.txt holds the same text as b.txt in the mod report test, so it has the same expected
        // hash.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", dirs[0].Files.Single().Hash);
        Assert.Equal("Directory not found.", dirs[2].Error);
        Assert.Equal("Manifest not found.", report.Manifests[1].Error);
        // Reading the saved JSON back with System.Text.Json must give the same aggregate hash.
        var saved = JsonSerializer.Deserialize<ManifestChecksumReport>(File.ReadAllText(output))!;
        Assert.Equal(report.Manifests[0].AggregateHash, saved.Manifests[0].AggregateHash);
    }
}

public class PlayerColorServiceTests
{
    private readonly PlayerColorService _service = new();

    [Theory]
    [InlineData("256 0 0")]
    [InlineData("10 20")]
    public void ColourOutOfRange_FallsBackToGray_AndCivIndexIsClamped(string objects)
    {
        var mod = new ModEntry { Id = "c", InstallPath = TestEnvironment.NewFolder("colours-bad") };
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(mod.InstallPath, "data")).FullName, "playercolors.xml"),
            $"<playerColors><skirmish><color num=\"0\" objects=\"{objects}\" corpse=\"1 2 3\" /></skirmish>" +
            "<civ><player num=\"1\" color=\"40\" />UNSC</civ></playerColors>");

        var state = _service.Load(mod);

        Assert.Equal(Color.FromArgb(255, 128, 128, 128), state.SkirmishColors[0].Objects);
        // The corpse colour on the same element still parses normally.
        Assert.Equal(Color.FromArgb(255, 1, 2, 3), state.SkirmishColors[0].Corpse);
        // The civ colour index 40 is clamped down to 15.
        Assert.Equal(15, state.CivMappings.Single(c => c.CivName == "UNSC").Players[1].ColorIndex);
    }
}

public class WorkshopServiceTests
{
    /// <summary>
    /// An HTML page stands where XML is expected, to check that the service rejects it.
    /// </summary>
    private const string Html = "<!DOCTYPE html><html><body>Sign in</body></html>";
    /// <summary>
    /// The second game's catalogue uses an XML namespace and still has to parse.
    /// </summary>
    private const string SecondGameMods = "<mods xmlns=\"urn:x\"><mod id=\"b\"><name>Beta</name><version>2.1</version></mod></mods>";

    /// <summary>
    /// Serves the given paths from a loopback HttpListener while LoadModsAsync runs against it.
    /// </summary>
    private static async Task<(string BaseUrl, List<ModEntry> Mods)> LoadFromServerAsync(Dictionary<string, string> pages)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        // Each request is answered from the dictionary; unknown paths get 404 with an empty body.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var found = pages.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? string.Empty));
                context.Response.Close();
            }
        });

        using var http = new HttpClient();
        // The listener and client are disposed only after LoadModsAsync has finished against them.
        return (baseUrl, await new WorkshopService(http).LoadModsAsync(baseUrl, CancellationToken.None));
    }

    [Fact]
    public async Task LoadMods_ReadsBothGamesCatalogues()
    {
        var (baseUrl, mods) = await LoadFromServerAsync(new()
        {
            ["/db/hw1/mods.xml"] = "<mods><mod id=\"a\" creator=\"Ann\"><name>Alpha</name><icon>img/a.png</icon><download>files/a.zip</download><flag>New</flag></mod></mods>",
            ["/db/hw2/mods.xml"] = SecondGameMods
        });

        Assert.Equal(["Alpha", "Beta"], mods.Select(m => m.Name));
        var alpha = mods[0];
        // With no version element, the version falls back to "1.0.0".
        Assert.Equal(("Halo Wars 1", "Ann", "1.0.0", "New"), (alpha.Game, alpha.Creator, alpha.Version, alpha.Flags.Single()));
        // Relative icon and download paths resolve against the base URL, and the patch feed URL is
        // built from the game folder and the mod id.
        Assert.Equal(baseUrl + "/img/a.png", alpha.IconUrl);
        Assert.Equal(baseUrl + "/files/a.zip", alpha.DownloadUrl);
        Assert.Equal(baseUrl + "/db/hw1/feeds/a.xml", alpha.PatchFeedUrl);
        Assert.Equal(("Halo Wars 2", "2.1", baseUrl + "/db/hw2/feeds/b.xml"), (mods[1].Game, mods[1].Version, mods[1].PatchFeedUrl));
        // The second game's mod has no icon or banner elements, yet both URLs come back filled in.
        Assert.NotEmpty(mods[1].IconUrl);
        Assert.NotEmpty(mods[1].BannerUrl);
    }

    [Fact]
    public async Task LoadMods_SkipsAnHtmlPageServedInsteadOfModsXml()
    {
        var (_, mods) = await LoadFromServerAsync(new() { ["/db/hw1/mods.xml"] = Html, ["/db/hw2/mods.xml"] = SecondGameMods });

        // A bad first catalogue does not stop the second one from loading.
        Assert.Equal("Beta", Assert.Single(mods).Name);
    }
}

public class SupabaseMappingServiceTests
{
    private static readonly Guid Hw1 = Guid.NewGuid(), Hw2 = Guid.NewGuid(), Steam = Guid.NewGuid();

    private readonly SupabaseMappingService _service = new(new SupabaseOptions
    {
        GameIds = { ["hw1"] = Hw1.ToString(), ["hw2"] = Hw2.ToString() },
        PlatformIds = { ["steam"] = Steam.ToString(), ["msstore"] = "not-a-guid" }
    });

    [Fact]
    public void Records_AreMappedToEntries()
    {
        var card = _service.MapWorkshopModCardToEntry(new SupabaseWorkshopModCard
        {
            ModId = Guid.Empty, ModName = "Card", GameId = Hw1, GameCode = "hw2", PlatformId = Steam,
            BannerUrl = "https://github.com/o/r/blob/main/art/b.png", IconUrl = "relative.png", Summary = "Short",
            Status = "published", IsListed = false, Tags = ["beta", "BETA"], PlaysTotal = 3
        });
        // GameCode "hw2" decides the game even though GameId points to the first game.
        Assert.Equal(("Halo Wars 2", "Steam", "Short"), (card.Game, card.Platform, card.Description));
        // A GitHub blob link is rewritten to the raw content host, with "/blob" dropped.
        Assert.Equal("https://raw.githubusercontent.com/o/r/main/art/b.png", card.BannerUrl);
        // A relative icon path is replaced by a fallback ending in ".ico".
        Assert.EndsWith(".ico", card.IconUrl);
        // Unlisted comes first, the tag "BETA" is dropped as a case-insensitive duplicate of
        // "beta", and three plays already give Popular.
        Assert.Equal(["Unlisted", "beta", "Popular"], card.Flags);

        var mod = _service.MapSupabaseModToEntry(new SupabaseModWithLatestRelease
        {
            Name = "Draft", GameId = Hw1, Status = "draft", IsListed = true, LatestVersion = "1.2",
            LatestDownloadUrl = "https://raw.githubusercontent.com/o/r/main/m.zip?token=1"
        });
        // The draft status becomes the only flag, in upper case; a listed mod gets no Unlisted
        // flag.
        Assert.Equal(("Halo Wars 1", "1.2", "DRAFT"), (mod.Game, mod.Version, mod.Flags.Single()));
        // The query string is stripped from the download URL.
        Assert.Equal("https://raw.githubusercontent.com/o/r/main/m.zip", mod.DownloadUrl);

        var game = _service.MapSupabaseGameToEntry(new SupabaseGame
        {
            Id = Guid.NewGuid(), Code = "hw2", Name = "Halo Wars 2",
            Builds = [new() { BuildVersion = "1.0", CreatedAt = DateTimeOffset.UnixEpoch }, new() { BuildVersion = "1.1", PlatformId = Steam, CreatedAt = DateTimeOffset.UtcNow }]
        });
        // The id is the code plus "-base", and the newest build by CreatedAt supplies version 1.1
        // and the Steam platform.
        Assert.Equal(("hw2-base", "Halo Wars 2", "1.1", "Steam", true), (game.Id, game.Game, game.InstalledVersion, game.Platform, game.IsInstalled));
    }
}

public class RuntimeOptionsParserTests
{
    [Fact]
    public void Options_AreParsed()
    {
        // The environment is trimmed and upper-cased, and the log level name is matched regardless
        // of case.
        var options = RuntimeOptionsParser.Parse(["--offline-mode", "--environment", " dev ", "--log-level", "warning"]);

        Assert.Equal(new RuntimeOptions("DEV", LogEventLevel.Warning, true), options);
        // Record equality makes an empty argument list compare equal to Default.
        Assert.Equal(RuntimeOptions.Default, RuntimeOptionsParser.Parse([]));
    }

    [Fact]
    public void BadOptions_GiveTheDefaults()
    {
        // One unknown option throws away everything, even the valid offline flag.
        Assert.Equal(RuntimeOptions.Default, RuntimeOptionsParser.Parse(["--offline-mode", "--bogus"]));
    }
}
