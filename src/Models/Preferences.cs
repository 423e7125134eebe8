/*
 * Holds the user's settings and installed-mod list and round-trips them through a preferences XML
 * element. ToXml writes one child element per setting plus an installedMods block from
 * BuildInstalledModsXml. FromXml reads the same element names back, and ParseInstalledMods
 * rebuilds the mod list. Each setting's default appears in three places: the property initializer,
 * the null fallback in ToXml and the missing-element fallback in FromXml. A new or changed setting
 * needs all three kept in step, and its element name must match in both directions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Haruspis.Models;

public class Preferences
{
    /// <summary>
    /// Used both as the initial WorkshopBaseUrl and as the value restored when a saved file has no
    /// workshopBaseUrl element.
    /// </summary>
    public const string DefaultWorkshopBaseUrl = "https://workshop-backend.example";

    public bool WelcomeSeen { get; set; }
    public bool PlaysHaloWars1 { get; set; }
    public bool PlaysHaloWars2 { get; set; }
    public string HaloWars1Platform { get; set; } = "";
    public string ModsPath { get; set; } = string.Empty;
    public bool DiscordStatusEnabled { get; set; }
    public bool NotifyOnUpdate { get; set; }
    public string PreferredStartPage { get; set; } = "Home";
    public string LastSelectedModId { get; set; } = string.Empty;
    public string WorkshopBaseUrl { get; set; } = DefaultWorkshopBaseUrl;
    public string WorkshopSelectedFilter { get; set; } = "All";
    public string WorkshopSelectedSortMode { get; set; } = "Sort by Game";
    public bool WorkshopHideInstalled { get; set; }
    public DateTimeOffset? LastLookingToPlaySentAtUtc { get; set; }
    public string Theme { get; set; } = "Dark";
    public List<ModEntry> InstalledMods { get; set; } = new();

    public XElement ToXml()
    {
        // Bool properties become true or false text, which the bool? casts in FromXml read back.
        // The timestamp uses the round-trip o format, so DateTimeOffset.TryParse restores the same
        // offset, and a null timestamp is written as an empty element.
        return new XElement("preferences",
            new XElement("welcomeSeen", WelcomeSeen),
            new XElement("playsHaloWars1", PlaysHaloWars1),
            new XElement("playsHaloWars2", PlaysHaloWars2),
            new XElement("haloWars1Platform", HaloWars1Platform ?? string.Empty),
            new XElement("modsPath", ModsPath ?? string.Empty),
            new XElement("discordStatusEnabled", DiscordStatusEnabled),
            new XElement("notifyOnUpdate", NotifyOnUpdate),
            new XElement("preferredStartPage", PreferredStartPage ?? "Home"),
            new XElement("lastSelectedModId", LastSelectedModId ?? string.Empty),
            new XElement("workshopBaseUrl", WorkshopBaseUrl ?? string.Empty),
            new XElement("workshopSelectedFilter", WorkshopSelectedFilter ?? "All"),
            new XElement("workshopSelectedSortMode", WorkshopSelectedSortMode ?? "Sort by Game"),
            new XElement("workshopHideInstalled", WorkshopHideInstalled),
            new XElement("theme", Theme ?? "Dark"),
            new XElement("lastLookingToPlaySentAtUtc",
                LastLookingToPlaySentAtUtc?.ToString("o") ?? string.Empty),
            BuildInstalledModsXml()
        );
    }

    public static Preferences FromXml(XElement element)
    {
        var result = new Preferences();
        // A null element returns a Preferences with every default instead of throwing.
        if (element == null)
        {
            return result;
        }

        // Each lookup falls back only when the element is absent. An empty element reads as an
        // empty string for text settings, and text that is not a boolean makes a bool? cast throw.
        result.WelcomeSeen = (bool?)element.Element("welcomeSeen") ?? false;
        result.PlaysHaloWars1 = (bool?)element.Element("playsHaloWars1") ?? false;
        result.PlaysHaloWars2 = (bool?)element.Element("playsHaloWars2") ?? false;
        result.HaloWars1Platform = (string?)element.Element("haloWars1Platform") ?? string.Empty;
        result.ModsPath = (string?)element.Element("modsPath") ?? string.Empty;
        result.DiscordStatusEnabled = (bool?)element.Element("discordStatusEnabled") ?? false;
        result.NotifyOnUpdate = (bool?)element.Element("notifyOnUpdate") ?? false;
        result.PreferredStartPage = (string?)element.Element("preferredStartPage") ?? "Home";
        result.LastSelectedModId = (string?)element.Element("lastSelectedModId") ?? string.Empty;
        // An empty workshopBaseUrl element yields an empty string, not the default, since only a
        // missing element triggers the fallback.
        result.WorkshopBaseUrl = (string?)element.Element("workshopBaseUrl") ?? DefaultWorkshopBaseUrl;
        result.WorkshopSelectedFilter = (string?)element.Element("workshopSelectedFilter") ?? "All";
        result.WorkshopSelectedSortMode = (string?)element.Element("workshopSelectedSortMode") ?? "Sort by Game";
        result.WorkshopHideInstalled = (bool?)element.Element("workshopHideInstalled") ?? false;
        result.Theme = (string?)element.Element("theme") ?? "Dark";
        var lastLookingToPlayStr = (string?)element.Element("lastLookingToPlaySentAtUtc");
        // Empty or unparseable text leaves the timestamp null rather than failing the whole load.
        if (!string.IsNullOrWhiteSpace(lastLookingToPlayStr) && DateTimeOffset.TryParse(lastLookingToPlayStr, out var lastLookingToPlay))
        {
            result.LastLookingToPlaySentAtUtc = lastLookingToPlay;
        }
        // A missing installedMods element gives an empty list.
        result.InstalledMods = ParseInstalledMods(element.Element("installedMods"));
        return result;
    }

    /// <summary>
    /// Writes one mod element per entry, with id and creator as attributes and every other field as
    /// a child element. Null strings become empty text, so ParseInstalledMods reads them back as
    /// empty strings rather than using its own defaults; a null Id, for example, returns as an
    /// empty id, not a new GUID.
    /// </summary>
    private XElement BuildInstalledModsXml()
    {
        var modElements = new List<XElement>();
        foreach (var mod in InstalledMods)
        {
            // Flags are joined with semicolons, so ["a","b"] becomes a;b, and each flag has to be
            // free of semicolons to come back as one flag.
            modElements.Add(new XElement("mod",
                new XAttribute("id", mod.Id ?? string.Empty),
                new XAttribute("creator", mod.Creator ?? string.Empty),
                new XElement("name", mod.Name ?? string.Empty),
                new XElement("slug", mod.Slug ?? string.Empty),
                new XElement("game", mod.Game ?? string.Empty),
                new XElement("platform", mod.Platform ?? string.Empty),
                new XElement("description", mod.Description ?? string.Empty),
                new XElement("homepage", mod.HomepageUrl ?? string.Empty),
                new XElement("banner", mod.BannerUrl ?? string.Empty),
                new XElement("icon", mod.IconUrl ?? string.Empty),
                new XElement("download", mod.DownloadUrl ?? string.Empty),
                new XElement("patchFeed", mod.PatchFeedUrl ?? string.Empty),
                new XElement("installPath", mod.InstallPath ?? string.Empty),
                new XElement("version", mod.Version ?? string.Empty),
                new XElement("installedVersion", mod.InstalledVersion ?? string.Empty),
                new XElement("metadataPath", mod.MetadataPath ?? string.Empty),
                new XElement("hasUpdate", mod.HasUpdate),
                new XElement("flags", string.Join(";", mod.Flags ?? new List<string>()))
            ));
        }

        // An empty InstalledMods list still produces an empty installedMods element.
        return new XElement("installedMods", modElements);
    }

    /// <summary>
    /// Only direct mod children are read; any other element under installedMods is ignored.
    /// </summary>
    private static List<ModEntry> ParseInstalledMods(XElement? element)
    {
        var result = new List<ModEntry>();
        if (element == null)
        {
            return result;
        }

        foreach (var mod in element.Elements("mod"))
        {
            // Splits on semicolons, trims each piece and drops blank ones, so " a ; ;b " becomes a
            // and b.
            var flags = ((string?)mod.Element("flags") ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .ToList();

            // IsInstalled is not stored in the XML, so every entry read here is marked installed.
            // A mod with no id attribute gets a fresh GUID on every load until it is saved again.
            result.Add(new ModEntry
            {
                Id = (string?)mod.Attribute("id") ?? Guid.NewGuid().ToString(),
                Creator = (string?)mod.Attribute("creator") ?? string.Empty,
                Name = (string?)mod.Element("name") ?? "",
                Slug = (string?)mod.Element("slug") ?? string.Empty,
                Game = (string?)mod.Element("game") ?? "",
                Platform = (string?)mod.Element("platform") ?? "",
                Description = (string?)mod.Element("description") ?? "",
                HomepageUrl = (string?)mod.Element("homepage") ?? string.Empty,
                BannerUrl = (string?)mod.Element("banner") ?? string.Empty,
                IconUrl = (string?)mod.Element("icon") ?? string.Empty,
                DownloadUrl = (string?)mod.Element("download") ?? string.Empty,
                PatchFeedUrl = (string?)mod.Element("patchFeed") ?? string.Empty,
                InstallPath = (string?)mod.Element("installPath") ?? string.Empty,
                Version = (string?)mod.Element("version") ?? string.Empty,
                InstalledVersion = (string?)mod.Element("installedVersion") ?? string.Empty,
                MetadataPath = (string?)mod.Element("metadataPath") ?? string.Empty,
                HasUpdate = (bool?)mod.Element("hasUpdate") ?? false,
                IsInstalled = true,
                Flags = flags
            });
        }

        return result;
    }
}
