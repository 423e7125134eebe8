using System.Xml.Linq;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

/// <summary>
/// Keeps one metadata record per installed mod in the app's data folder, and a copy beside the
/// mod's files that LocalModScanner finds. Records use the installed-mods XML of the preferences.
/// </summary>
public class ModMetadataService
{
    private const string ModFolderFileName = "haruspis-mod.hmd";
    private static readonly ILogger Logger = Log.ForContext<ModMetadataService>();

    private readonly string _folder;

    public ModMetadataService()
    {
        _folder = AppPaths.GetSubfolder("Metadata");
    }

    /// <summary>
    /// Writes the mod's record and sets mod.MetadataPath to it.
    /// </summary>
    public void Save(ModEntry mod)
    {
        var path = GetRecordPath(mod.Id);
        mod.MetadataPath = path;
        // The list holds just this mod, so Preferences.FromXml can read the record back.
        var xml = new Preferences { InstalledMods = { mod } }.ToXml().Element("installedMods")!
            .ToString(SaveOptions.DisableFormatting);
        ObfuscatedFileStore.SaveXml(path, xml);

        if (!string.IsNullOrWhiteSpace(mod.InstallPath) && Directory.Exists(mod.InstallPath))
        {
            // A failed copy is only logged; the record already written in the app folder stays.
            try
            {
                ObfuscatedFileStore.SaveXml(Path.Combine(mod.InstallPath, ModFolderFileName), xml);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Warning(ex, "Could not write the metadata copy beside mod {ModId}", mod.Id);
            }
        }
    }

    public void Delete(string modId)
    {
        var path = GetRecordPath(modId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public List<ModEntry> LoadInstalledMods()
    {
        var result = new List<ModEntry>();
        // Only .hmd files are listed, so a plain .xml record placed here is not loaded.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.hmd"))
        {
            var mod = TryLoadFromFile(file);
            if (mod != null)
            {
                result.Add(mod);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads a .hmd (store format) or .xml (plain XML) record; null for a file that is not one.
    /// </summary>
    public ModEntry? TryLoadFromFile(string path)
    {
        try
        {
            var xml = path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                ? File.ReadAllText(path)
                : ObfuscatedFileStore.LoadXml(path);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            var root = XElement.Parse(xml);
            // A bare mod element is wrapped into a list, so both shapes are accepted; any other
            // root, or a first mod without an id, returns null.
            var list = root.Name == "mod" ? new XElement("installedMods", root) : root;
            if (list.Name != "installedMods" || list.Element("mod")?.Attribute("id") == null)
            {
                return null;
            }

            var mod = Preferences.FromXml(new XElement("preferences", list)).InstalledMods.FirstOrDefault();
            if (mod != null)
            {
                // MetadataPath names the file actually read, which may be the copy beside the mod.
                mod.MetadataPath = path;
            }

            return mod;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException)
        {
            Logger.Warning(ex, "Could not read mod metadata {Path}", path);
            return null;
        }
    }

    private string GetRecordPath(string modId)
    {
        // Each character not allowed in a file name becomes an underscore, so "a/b" is stored as
        // "a_b.hmd".
        var safeId = string.Concat(modId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(_folder, safeId + ".hmd");
    }
}
