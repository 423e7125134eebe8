/*
 * Loads and saves a single Preferences object in preferences.hpr through the store. Load falls
 * back first to a plain preferences.xml file and then to a new default Preferences, so unreadable
 * or missing data becomes defaults.
 */
using System.Xml.Linq;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

/// <summary>
/// Handles loading and saving user preferences to/from disk.
/// </summary>
public class PreferencesService
{
    private static readonly ILogger Logger = Log.ForContext<PreferencesService>();

    private readonly string _filePath;

    public PreferencesService()
    {
        _filePath = AppPaths.GetFilePath("preferences.hpr");
    }

    public Preferences Load()
    {
        var xml = ObfuscatedFileStore.LoadXml(_filePath);
        if (xml == null)
        {
            var legacyPath = AppPaths.GetFilePath("preferences.xml");
            if (File.Exists(legacyPath))
            {
                try
                {
                    var legacyDoc = XDocument.Load(legacyPath);
                    var legacyPrefs = Preferences.FromXml(legacyDoc.Root);
                    // Saving the converted preferences right away means the next Load finds the
                    // stored file. A failure while saving also lands in the catch below and gives
                    // defaults.
                    Save(legacyPrefs);
                    return legacyPrefs;
                }
                catch
                {
                    // Ignore and fall back to defaults
                }
            }

            Logger.Information("Preferences file not found or unreadable, using defaults at {Path}", _filePath);
            return new Preferences();
        }

        try
        {
            // An empty string from the store passes the null check above and fails to parse, so it
            // is logged as a warning and defaults are returned.
            var doc = XDocument.Parse(xml);
            return Preferences.FromXml(doc.Root);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to parse preferences file at {Path}, falling back to defaults", _filePath);
            // On any error, fall back to defaults rather than crashing.
            return new Preferences();
        }
    }

    public void Save(Preferences preferences)
    {
        var doc = new XDocument(preferences.ToXml());
        ObfuscatedFileStore.SaveXml(_filePath, doc.ToString(SaveOptions.DisableFormatting));
        Logger.Information("Saved preferences to {Path}", _filePath);
    }
}
