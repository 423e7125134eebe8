/*
 * Installs mods with ModInstallService from three sources (a zip archive, a folder, and a single
 * file), then removes each install with RemoveInstall. It also checks that a zip entry resolving
 * outside the mod folder stops the install. Each test works in its own folder from
 * TestEnvironment.NewFolder. The manifest and GTS files are written under LocalApplicationData,
 * which the assertions expect to lie inside TestEnvironment.DataHome. The Zip helper builds
 * archives with chosen entry names, including paths that contain "..".
 */
using System.IO.Compression;
using Haruspis.Models;
using Haruspis.Services;

namespace Haruspis.Tests;

/// <summary>
/// ModInstallService writes the games' manifest and GTS folders under LocalApplicationData (the
/// test data home), so its tests share one class and run one at a time.
/// </summary>
public class ModInstallServiceTests
{
    private readonly ModInstallService _service = new();

    /// <summary>
    /// Joins parts onto the LocalApplicationData folder, which is where the service writes manifest
    /// and GTS files.
    /// </summary>
    private static string LocalData(params string[] parts) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), .. parts]);

    /// <summary>
    /// Writes mod.zip into the folder with one text entry per tuple and returns its path. Entry
    /// names are used exactly as given, so they may contain subfolders or "..".
    /// </summary>
    private static string Zip(string folder, params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(folder, "mod.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // In create mode, ZipArchive allows only one open entry stream at a time, so each
            // writer is disposed before the next entry is created.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }

        return path;
    }

    [Fact]
    public async Task ZipInstallOfSteamMod_WritesTheManifest_AndRemovalClearsIt()
    {
        var work = TestEnvironment.NewFolder("zip");
        var mod = new ModEntry { Id = "z1", Name = "Zip Mod", Game = "Halo Wars 1", Platform = "Steam" };
        var zip = Zip(work, ("ModData/data/a.xml", "<a/>"));

        mod.InstallPath = await _service.InstallAsync(mod, zip, Path.Combine(work, "mods"), "Steam");
        Assert.True(File.Exists(Path.Combine(mod.InstallPath, "ModData", "data", "a.xml")));
        // After a zip install, the archive itself is deleted.
        Assert.False(File.Exists(zip));

        _service.EnsureManifest(mod, "Steam");
        // CaptureManifestState reads back the manifest path and content that EnsureManifest wrote,
        // and here the content is the installed ModData folder.
        var manifest = _service.CaptureManifestState("Steam");
        Assert.Equal(LocalData("Halo Wars", "ModManifest.txt"), manifest.Path);
        Assert.StartsWith(TestEnvironment.DataHome, manifest.Path);
        Assert.Equal(Path.Combine(mod.InstallPath, "ModData"), manifest.Content);

        _service.RemoveInstall(mod);
        Assert.False(Directory.Exists(mod.InstallPath));
        // Removal empties the manifest file but leaves it in place.
        Assert.Equal(string.Empty, File.ReadAllText(manifest.Path));
    }

    [Fact]
    public async Task FolderInstallOfSecondGameMod_CopiesTheXmlPkgPair_AndRemovalClearsIt()
    {
        var work = TestEnvironment.NewFolder("folder");
        // Creates source/package and takes its parent, so the source folder holds a single package
        // subfolder.
        var source = Directory.CreateDirectory(Path.Combine(work, "source", "package")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "package", "mod.xml"), "<mod/>");
        File.WriteAllText(Path.Combine(source, "package", "mod.pkg"), "pkg");
        var mod = new ModEntry { Id = "f2", Name = "Folder Mod", Game = "Halo Wars 2" };

        mod.InstallPath = await _service.InstallAsync(mod, source, Path.Combine(work, "mods"), "Steam");
        var gts = LocalData("Packages", "Microsoft.HoganThreshold_8wekyb3d8bbwe", "LocalState", "GTS", "1_11_2931_2_active");
        // The xml and pkg pair is copied into the active GTS folder. The names are sorted because
        // GetFiles does not promise an order.
        Assert.Equal(["mod.pkg", "mod.xml"], Directory.GetFiles(gts).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(mod.InstallPath, "package", "mod.pkg")));
        // A folder install copies its source and leaves the original in place.
        Assert.True(Directory.Exists(source));

        _service.RemoveInstall(mod);
        Assert.False(Directory.Exists(mod.InstallPath));
        // Removal empties the GTS folder but keeps the folder itself.
        Assert.Empty(Directory.GetFiles(gts));
    }

    [Fact]
    public async Task SingleFileInstall_CopiesTheFileIntoTheModFolder_AndRemovalDeletesIt()
    {
        var work = TestEnvironment.NewFolder("file");
        var file = Path.Combine(work, "patch.era");
        File.WriteAllText(file, "era");
        var mod = new ModEntry { Id = "s1", Name = "File/Mod", Game = "Halo Wars 1" };

        mod.InstallPath = await _service.InstallAsync(mod, file, Path.Combine(work, "mods"), "Steam");
        // The slash in "File/Mod" becomes an underscore, which gives the folder name File_Mod.
        Assert.Equal(Path.Combine(work, "mods", "File_Mod"), mod.InstallPath);
        Assert.Equal("era", File.ReadAllText(Path.Combine(mod.InstallPath, "patch.era")));
        // A single file is moved, not copied, so the original is gone.
        Assert.False(File.Exists(file));

        _service.RemoveInstall(mod);
        Assert.False(Directory.Exists(mod.InstallPath));
    }

    [Theory]
    [InlineData("../Slip Mod2/evil.txt")]
    public async Task ZipEntryPointingOutsideTheModFolder_StopsTheInstall(string entry)
    {
        var work = TestEnvironment.NewFolder("slip");
        var mods = Path.Combine(work, "mods");
        var zip = Zip(work, ("ok.txt", "ok"), (entry, "evil"));
        var mod = new ModEntry { Id = "x", Name = "Slip Mod", Game = "Halo Wars 1" };

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.InstallAsync(mod, zip, mods, "Steam"));
        // The search covers the whole work folder, so no copy of the entry was written anywhere.
        Assert.Empty(Directory.GetFiles(work, "evil.txt", SearchOption.AllDirectories));
    }
}
