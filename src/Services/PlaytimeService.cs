/*
 * Keeps per-mod play statistics in a dictionary that the constructor fills once from disk and that
 * is written back in full after every change. GetPlaytime hands out the shared entry and creates
 * missing ones. AddPlaySession and SetLastPlayedNow change that entry and then call Save, which
 * rewrites the whole file from the cache.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Haruspis.Models;

namespace Haruspis.Services;

public class PlaytimeService
{
    private readonly string _filePath;
    /// <summary>
    /// Keyed by mod id. It holds the same ModPlaytime instances returned to callers, so edits made
    /// on a returned object are what Save writes.
    /// </summary>
    private readonly Dictionary<string, ModPlaytime> _cache = new();

    public PlaytimeService()
    {
        _filePath = AppPaths.GetFilePath("playtime.hpf");
        Load();
    }

    public ModPlaytime GetPlaytime(string modId)
    {
        if (_cache.TryGetValue(modId, out var playtime))
        {
            return playtime;
        }

        // A new entry is cached but not saved here; it reaches disk with the next Save for any
        // mod.
        var newPlaytime = new ModPlaytime { ModId = modId };
        _cache[modId] = newPlaytime;
        return newPlaytime;
    }

    public void AddPlaySession(string modId, TimeSpan duration)
    {
        var playtime = GetPlaytime(modId);
        playtime.TotalPlaytime += duration;
        playtime.LastPlayed = DateTime.Now;
        Save();
    }

    public void SetLastPlayedNow(string modId)
    {
        var playtime = GetPlaytime(modId);
        playtime.LastPlayed = DateTime.Now;
        Save();
    }

    private void Load()
    {
        var xml = ObfuscatedFileStore.LoadXml(_filePath);
        if (xml == null)
        {
            // If the store returns null, the plain XML file is read as text instead. It is not
            // rewritten here, so the .hpf file first appears on Save.
            var legacyPath = AppPaths.GetFilePath("playtime.xml");
            if (File.Exists(legacyPath))
            {
                try
                {
                    xml = File.ReadAllText(legacyPath);
                }
                catch
                {
                    // Ignore and continue
                }
            }
        }

        if (string.IsNullOrWhiteSpace(xml))
            return;

        try
        {
            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root == null)
                return;

            foreach (var element in root.Elements("mod"))
            {
                var playtime = ModPlaytime.FromXml(element);
                if (!string.IsNullOrWhiteSpace(playtime.ModId))
                {
                    _cache[playtime.ModId] = playtime;
                }
            }
        }
        catch
        {
            // A malformed document drops any entries already read, so the service starts empty
            // rather than half-loaded.
            _cache.Clear();
        }
    }

    private void Save()
    {
        var doc = new XDocument(
            new XElement("playtimes",
                _cache.Values.Select(p => p.ToXml())
            )
        );
        ObfuscatedFileStore.SaveXml(_filePath, doc.ToString(SaveOptions.DisableFormatting));
    }
}
