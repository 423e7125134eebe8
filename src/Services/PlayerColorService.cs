/*
 * Loads, normalizes and saves the player colour settings kept in a mod's data folder. Load
 * resolves the data folder and writes the embedded default XML there if no player colour file
 * exists. It then parses the skirmish and campaign colour sections and the per-civ
 * player-to-colour tables, filling gaps from a template parsed once from that same embedded XML.
 * Civ names come from the file, from a civs.xml beside it and from the template, and every civ is
 * padded to a common slot count. Save edits the XDocument held in the loaded state and writes it
 * back, so it needs a state whose path is set, as Load produces.
 */
using Haruspis.Models;
using System.Globalization;
using System.Xml.Linq;

namespace Haruspis.Services;

public class PlayerColorService
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<PlayerColorService>();
    /// <summary>
    /// Lower bound on the number of player slots every civ mapping is padded to; see the slot count
    /// in LoadCivMappings.
    /// </summary>
    private const int DefaultPlayerSlots = 9;
    private const string PlayerColorsFileName = "playercolors.xml";
    private const string CivsFileName = "civs.xml";
    /// <summary>
    /// Parsed once from the embedded XML; its colour lists and civ mappings are the fallbacks Load
    /// merges into whatever the file on disk provides.
    /// </summary>
    private static readonly PlayerColorLoadResult DefaultTemplate = BuildDefaultTemplate();
    /// <summary>
    /// Fallback for a colour attribute that is absent or unparsable; the corpse attribute uses the
    /// darker DefaultDimGray instead.
    /// </summary>
    private static readonly Windows.UI.Color DefaultGray = Windows.UI.Color.FromArgb(255, 128, 128, 128);
    private static readonly Windows.UI.Color DefaultDimGray = Windows.UI.Color.FromArgb(255, 105, 105, 105);
    /// <summary>
    /// Written to disk when a data folder has no player colour file, and parsed in place of the
    /// file when loading it throws. Each civ element carries its name as trailing text after its
    /// player elements, the layout ParseCivMapping reads and Save writes back.
    /// </summary>
    private const string DefaultPlayerColorsXml = """
<?xml version="1.0" encoding="us-ascii"?>
<playerColors>
	<skirmish>
		<color num="0" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<color num="1" objects="145 163 85" corpse="35 55 12" selection="69 110 24" minimap="69 110 24" ui="69 110 24" />
		<color num="2" objects="235 165 27" corpse="117 82 14" selection="235 165 27" minimap="235 165 27" ui="235 165 27" />
		<color num="3" objects="82 125 179" corpse="33 55 75" selection="65 110 150" minimap="65 110 150" ui="65 110 150" />
		<color num="4" objects="215 99 68" corpse="100 30 0" selection="200 60 0" minimap="200 60 0" ui="200 60 0" />
		<color num="5" objects="83 83 83" corpse="25 25 15" selection="50 50 30" minimap="50 50 30" ui="50 50 30" />
		<color num="6" objects="185 160 125" corpse="93 50 63" selection="185 160 125" minimap="185 160 125" ui="185 160 125" />
		<color num="7" objects="165 95 245" corpse="83 48 172" selection="165 95 245" minimap="165 95 245" ui="165 95 245" />
		<color num="8" objects="0 175 200" corpse="0 83 100" selection="0 175 200" minimap="0 175 200" ui="0 175 200" />
		<color num="9" objects="210 20 0" corpse="105 10 0" selection="210 20 0" minimap="210 20 0" ui="210 20 0" />
		<color num="10" objects="40 50 20" corpse="20 25 10" selection="40 50 20" minimap="40 50 20" ui="40 50 20" />
		<color num="11" objects="255 215 50" corpse="128 107 25" selection="255 215 50" minimap="255 215 50" ui="255 215 50" />
		<color num="12" objects="215 190 175" corpse="108 95 87" selection="215 200 175" minimap="215 200 175" ui="215 200 175" />
		<color num="13" objects="50 10 10" corpse="30 5 5" selection="60 10 10" minimap="60 10 10" ui="40 10 10" />
		<color num="14" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<color num="15" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<friendOrFoeSelf objects="66 127 255" corpse="0 40 105" selection="0 80 211" minimap="0 80 211" ui="0 80 211" />
		<friendOrFoeAlly objects="229 197 18" corpse="115 99 9" selection="229 197 18" minimap="229 197 18" ui="229 197 18" />
		<friendOrFoeNeutral objects="235 165 27" corpse="117 82 14" selection="235 165 27" minimap="235 165 27" ui="235 165 27" />
		<friendOrFoeEnemy objects="190 0 0" corpse="95 0 0" selection="190 0 0" minimap="190 0 0" ui="190 0 0" />
	</skirmish>
	<spc>
		<color num="0" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<color num="1" objects="145 163 85" corpse="58 65 20" selection="115 130 40" minimap="115 130 40" ui="115 130 40" />
		<color num="2" objects="0 30 200" corpse="0 15 100" selection="0 30 200" minimap="0 30 200" ui="0 30 200" />
		<color num="3" objects="255 215 50" corpse="128 108 25" selection="255 215 50" minimap="255 215 50" ui="255 215 50" />
		<color num="4" objects="185 160 125" corpse="93 80 63" selection="185 160 125" minimap="185 160 125" ui="185 160 125" />
		<color num="5" objects="50 50 30" corpse="25 25 15" selection="50 50 30" minimap="50 50 30" ui="50 50 30" />
		<color num="6" objects="235 165 27" corpse="117 82 14" selection="235 165 27" minimap="235 165 27" ui="235 165 27" />
		<color num="7" objects="165 95 245" corpse="83 48 123" selection="165 95 245" minimap="165 95 245" ui="165 95 245" />
		<color num="8" objects="0 175 200" corpse="0 88 100" selection="0 175 200" minimap="0 175 200" ui="0 175 200" />
		<color num="9" objects="210 20 0" corpse="105 10 0" selection="210 20 0" minimap="210 20 0" ui="210 20 0" />
		<color num="10" objects="40 50 20" corpse="20 25 10" selection="40 50 20" minimap="40 50 20" ui="40 50 20" />
		<color num="11" objects="255 215 50" corpse="128 108 25" selection="255 215 50" minimap="255 215 50" ui="255 215 50" />
		<color num="12" objects="215 190 175" corpse="105 95 88" selection="215 200 175" minimap="215 200 175" ui="215 200 175" />
		<color num="13" objects="50 10 10" corpse="30 5 5" selection="60 10 10" minimap="60 10 10" ui="40 10 10" />
		<color num="14" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<color num="15" objects="175 175 175" corpse="88 88 88" selection="175 175 175" minimap="175 175 175" ui="175 175 175" />
		<friendOrFoeSelf objects="66 127 255" corpse="0 40 105" selection="0 80 211" minimap="0 80 211" ui="0 80 211" />
		<friendOrFoeAlly objects="229 197 18" corpse="115 99 9" selection="229 197 18" minimap="229 197 18" ui="229 197 18" />
		<friendOrFoeNeutral objects="235 165 27" corpse="117 82 14" selection="235 165 27" minimap="235 165 27" ui="235 165 27" />
		<friendOrFoeEnemy objects="190 0 0" corpse="95 0 0" selection="190 0 0" minimap="190 0 0" ui="190 0 0" />
	</spc>
	<civ>
		<player num="0" color="0" />
		<player num="1" color="1" />
		<player num="2" color="2" />
		<player num="3" color="3" />
		<player num="4" color="4" />
		<player num="5" color="5" />
		<player num="6" color="6" />
		<player num="7" color="13" />
		<player num="8" color="14" />UNSC
	</civ>
	<civ>
		<player num="0" color="0" />
		<player num="1" color="7" />
		<player num="2" color="8" />
		<player num="3" color="9" />
		<player num="4" color="10" />
		<player num="5" color="11" />
		<player num="6" color="12" />
		<player num="7" color="13" />
		<player num="8" color="14" />Covenant
	</civ>
</playerColors>
""";

    /// <summary>
    /// Resolving the data folder can create the mod folder and a data subfolder on disk, so this
    /// check has side effects even when it returns false.
    /// </summary>
    public bool HasPlayerColorsFile(ModEntry mod)
    {
        var dataFolder = EnsureDataFolder(mod);
        if (string.IsNullOrWhiteSpace(dataFolder)) return false;

        var existing = FindNamedFile(dataFolder, PlayerColorsFileName);
        return !string.IsNullOrWhiteSpace(existing) && File.Exists(existing);
    }

    /// <summary>
    /// Load and Save share one XDocument instance: Save edits the document held in the result, so
    /// elements outside the colour and civ entries, such as the friendOrFoe ones, survive a round
    /// trip.
    /// </summary>
    public PlayerColorLoadResult Load(ModEntry mod)
    {
        var dataFolder = EnsureDataFolder(mod);
        // Only a blank InstallPath leads here; the result then has empty lists and a blank path,
        // so passing it to Save throws.
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            Logger.Warning("Unable to resolve a data folder for mod {ModName}", mod.Name);
            return new PlayerColorLoadResult
            {
                DataFolder = string.Empty,
                PlayerColorsPath = string.Empty,
                SkirmishColors = [],
                SpcColors = [],
                CivMappings = [],
                Document = XDocument.Parse(DefaultPlayerColorsXml)
            };
        }

        // CreatedDefaultFile is true only when this call wrote the embedded default to disk.
        var (playerColorsPath, createdDefaultFile) = EnsurePlayerColorsFile(dataFolder);
        XDocument? document = null;
        try
        {
            document = XDocument.Load(playerColorsPath);
        }
        catch (Exception ex)
        {
            // A malformed or unreadable file is logged and replaced in memory by the default
            // document; the file on disk stays as it is until Save overwrites it.
            Logger.Warning(ex, "Failed to load playercolors.xml; falling back to defaults for {Path}", playerColorsPath);
        }

        document ??= XDocument.Parse(DefaultPlayerColorsXml);

        // Sections are merged with the template by colour number, so a file listing only numbers 0
        // to 9 still yields sixteen entries, with 10 to 15 taken from the defaults.
        var skirmish = LoadColors(document, "skirmish", DefaultTemplate.SkirmishColors);
        var spc = LoadColors(document, "spc", DefaultTemplate.SpcColors);
        var civNames = LoadCivNames(dataFolder);
        // The skirmish count, not its highest number, bounds the colour indexes a civ may use;
        // with sixteen entries indexes are clamped to 0 to 15.
        var civMappings = LoadCivMappings(document, civNames, skirmish.Count, DefaultTemplate.CivMappings);

        return new PlayerColorLoadResult
        {
            DataFolder = dataFolder,
            PlayerColorsPath = playerColorsPath,
            SkirmishColors = skirmish,
            SpcColors = spc,
            CivMappings = civMappings,
            Document = document,
            CreatedDefaultFile = createdDefaultFile
        };
    }

    /// <summary>
    /// Existing civ elements are dropped and rebuilt from civMappings. A civ present in the file
    /// but absent from civMappings is therefore removed from the file. The edited colours replace
    /// the skirmish section; the campaign section keeps the colours loaded into state.
    /// </summary>
    public void Save(
        PlayerColorLoadResult state,
        IEnumerable<PlayerColorEntry> colors,
        IEnumerable<CivColorMapping> civMappings)
    {
        if (string.IsNullOrWhiteSpace(state.PlayerColorsPath))
            throw new InvalidOperationException("Player colors path was not set.");

        // A state without a document is saved from a fresh copy of the default XML, so friendOrFoe
        // entries and other non-colour elements then come from the defaults.
        var document = state.Document ?? XDocument.Parse(DefaultPlayerColorsXml);
        // The declaration is added only when missing; an existing one is kept as read.
        if (document.Declaration is null)
            document.Declaration = new XDeclaration("1.0", "us-ascii", null);

        var root = document.Root;
        if (root is null)
        {
            root = new XElement("playerColors");
            document.Add(root);
        }

        // Missing sections are appended to the root rather than causing a failure.
        var skirmishSection = EnsureSection(root, "skirmish");
        var spcSection = EnsureSection(root, "spc");
        ReplaceColorElements(skirmishSection, colors);
        ReplaceColorElements(spcSection, state.SpcColors);

        // Civs are written in case-insensitive name order and players by number, so the output
        // order does not depend on the order of the incoming collections.
        root.Elements().Where(IsNamed("civ")).Remove();
        foreach (var mapping in civMappings.OrderBy(c => c.CivName, StringComparer.OrdinalIgnoreCase))
        {
            var civElement = new XElement("civ");
            foreach (var player in mapping.Players.OrderBy(p => p.PlayerNumber))
            {
                civElement.Add(new XElement("player",
                    new XAttribute("num", player.PlayerNumber),
                    new XAttribute("color", player.ColorIndex)));
            }

            // The name follows the player elements as a text node, which ParseCivMapping reads
            // back as the last text node; a blank name writes a civ that a later Load drops.
            if (!string.IsNullOrWhiteSpace(mapping.CivName))
                civElement.Add(new XText(mapping.CivName));

            root.Add(civElement);
        }

        // Recreates the parent folder if it no longer exists before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(state.PlayerColorsPath) ?? string.Empty);
        document.Save(state.PlayerColorsPath);
    }

    /// <summary>
    /// Merges a section's colour entries with the fallback by colour number: later duplicates in
    /// the file win, numbers found only in the fallback are filled with copies, and the result is
    /// sorted by number. An absent or empty section, or one whose entries all lack a valid num,
    /// yields a copy of the whole fallback.
    /// </summary>
    private static List<PlayerColorEntry> LoadColors(
        XDocument document,
        string sectionName,
        IEnumerable<PlayerColorEntry> fallback)
    {
        var section = document.Root?.Elements().FirstOrDefault(IsNamed(sectionName));
        var parsed = section?
            .Elements()
            .Where(IsNamed("color"))
            .Select(ParseColorElement)
            .Where(c => c is not null)
            .Cast<PlayerColorEntry>()
            .ToList() ?? [];

        if (!parsed.Any())
            return CloneColors(fallback);

        var byNumber = new Dictionary<int, PlayerColorEntry>();
        foreach (var color in parsed)
            byNumber[color.Number] = color;

        foreach (var color in fallback)
        {
            // Fallback entries are copied, so the returned list never holds the template's own
            // instances.
            if (!byNumber.ContainsKey(color.Number))
                byNumber[color.Number] = CloneColor(color);
        }

        return byNumber.Values.OrderBy(c => c.Number).ToList();
    }

    /// <summary>
    /// Builds one mapping per civ name, drawing names case-insensitively from civs.xml, the file's
    /// civ elements and the fallback, and skipping Gaia. A civ found in the file keeps its own
    /// table; otherwise a copy of the fallback's table is used, and failing that a sequential one.
    /// Each table is then normalized to the same slot count.
    /// </summary>
    private static List<CivColorMapping> LoadCivMappings(
        XDocument document,
        IEnumerable<string> civNames,
        int availableColors,
        IEnumerable<CivColorMapping> fallback)
    {
        // When the file lists the same civ name twice, the later civ element wins.
        var parsedMappings = document.Root?
            .Elements()
            .Where(IsNamed("civ"))
            .Select(ParseCivMapping)
            .Where(m => m is not null)
            .Cast<CivColorMapping>()
            .GroupBy(m => m.CivName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, CivColorMapping>(StringComparer.OrdinalIgnoreCase);

        var allCivNames = new HashSet<string>(civNames, StringComparer.OrdinalIgnoreCase);
        foreach (var parsedName in parsedMappings.Keys)
            allCivNames.Add(parsedName);

        foreach (var fallbackName in fallback.Select(f => f.CivName))
            allCivNames.Add(fallbackName);

        if (!allCivNames.Any())
            allCivNames.UnionWith(["UNSC", "Covenant"]);

        // Slot count is the highest player number in the file plus one, but never below nine.
        // Example: players numbered up to 11 give 12 slots; with no players at all, DefaultIfEmpty
        // supplies 8, and 8 plus 1 gives 9.
        var slots = Math.Max(
            DefaultPlayerSlots,
            parsedMappings.Values
                .SelectMany(m => m.Players)
                .Select(p => p.PlayerNumber)
                .DefaultIfEmpty(DefaultPlayerSlots - 1)
                .Max() + 1);

        var normalized = new List<CivColorMapping>();
        foreach (var name in allCivNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(name, "Gaia", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!parsedMappings.TryGetValue(name, out var mapping))
            {
                // CloneCivMapping returns null when no fallback carries this name, which moves on
                // to the sequential table.
                mapping = CloneCivMapping(fallback.FirstOrDefault(f =>
                    f.CivName.Equals(name, StringComparison.OrdinalIgnoreCase))) ??
                    BuildSequentialCivMapping(name, slots, availableColors);
            }

            normalized.Add(NormalizeMapping(mapping, slots, availableColors));
        }

        return normalized;
    }

    /// <summary>
    /// Produces exactly slots players, numbered 0 to slots minus 1. A listed player keeps its
    /// colour clamped into range, and a missing one gets its number modulo the colour count.
    /// Example: with 16 colours, player 10 absent gets colour 10, while a listed colour of 20
    /// becomes 15 and -3 becomes 0. Player numbers at or above slots are dropped; for mappings read
    /// from the file this cannot occur, since slots covers their highest number.
    /// </summary>
    private static CivColorMapping NormalizeMapping(CivColorMapping mapping, int slots, int availableColors)
    {
        var normalized = new CivColorMapping
        {
            CivName = mapping.CivName,
            Players = []
        };

        // At least one colour, so the modulo and clamp below stay valid when the skirmish list is
        // empty.
        var colorCount = Math.Max(1, availableColors);
        // If one civ lists the same player number twice, the later player wins.
        var byPlayer = mapping.Players.GroupBy(p => p.PlayerNumber).ToDictionary(g => g.Key, g => g.Last());
        for (var i = 0; i < slots; i++)
        {
            if (!byPlayer.TryGetValue(i, out var player))
            {
                player = new CivPlayerColor
                {
                    PlayerNumber = i,
                    ColorIndex = i % colorCount
                };
            }

            // The clamp is written into the player object taken from the incoming mapping as well
            // as into the copy added below.
            player.ColorIndex = Math.Clamp(player.ColorIndex, 0, colorCount - 1);
            normalized.Players.Add(new CivPlayerColor
            {
                PlayerNumber = player.PlayerNumber,
                ColorIndex = player.ColorIndex
            });
        }

        return normalized;
    }

    /// <summary>
    /// Gives player i colour i modulo the colour count; with 16 colours and 9 slots that is 0 to 8,
    /// and with 4 colours player 5 gets colour 1.
    /// </summary>
    private static CivColorMapping BuildSequentialCivMapping(string name, int slots, int availableColors)
    {
        var mapping = new CivColorMapping { CivName = name };
        for (var i = 0; i < slots; i++)
        {
            mapping.Players.Add(new CivPlayerColor
            {
                PlayerNumber = i,
                ColorIndex = i % Math.Max(1, availableColors)
            });
        }

        return mapping;
    }

    /// <summary>
    /// The name comes from a name attribute, then a Name child element, then the last text node
    /// directly inside the civ, which is the layout the embedded XML and Save use. It is trimmed,
    /// and a civ without a name is skipped.
    /// </summary>
    private static CivColorMapping? ParseCivMapping(XElement element)
    {
        var name = element.Attribute("name")?.Value ??
                   element.Element("Name")?.Value ??
                   element.Nodes().OfType<XText>().LastOrDefault()?.Value ??
                   string.Empty;

        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var players = element.Elements()
            .Where(IsNamed("player"))
            .Select(e =>
            {
                var playerNum = ParseIntAttribute(e, "num", -1);
                // A player without a colour attribute defaults to its own number; one without a
                // valid num carries -1 here and is dropped on the next line.
                var colorIndex = ParseIntAttribute(e, "color", playerNum);
                if (playerNum < 0) return null;
                return new CivPlayerColor { PlayerNumber = playerNum, ColorIndex = colorIndex };
            })
            .Where(p => p is not null)
            .Cast<CivPlayerColor>()
            .ToList();

        return new CivColorMapping
        {
            CivName = name,
            Players = players
        };
    }

    /// <summary>
    /// Takes the trimmed Name of each Civ element under the civs.xml root, dropping blanks and Gaia
    /// and removing case-insensitive duplicates. A missing file or one that fails to parse yields
    /// an empty list, so civ names then come only from the colour file and the template.
    /// </summary>
    private static List<string> LoadCivNames(string dataFolder)
    {
        var civFile = FindNamedFile(dataFolder, CivsFileName);
        if (string.IsNullOrWhiteSpace(civFile) || !File.Exists(civFile))
            return [];

        try
        {
            var civDoc = XDocument.Load(civFile);
            var civRoot = civDoc.Root;
            return civRoot?.Elements()
                .Where(IsNamed("Civ"))
                .Select(e => e.Element("Name")?.Value?.Trim() ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Where(name => !name.Equals("Gaia", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? [];
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to parse civs.xml at {Path}", civFile);
            return [];
        }
    }

    /// <summary>
    /// An element without a valid non-negative num is skipped; each missing or malformed colour
    /// attribute falls back on its own, so one bad attribute does not discard the entry.
    /// </summary>
    private static PlayerColorEntry? ParseColorElement(XElement element)
    {
        var number = ParseIntAttribute(element, "num", -1);
        if (number < 0) return null;

        return new PlayerColorEntry
        {
            Number = number,
            Objects = ParseColorAttribute(element, "objects", DefaultGray),
            Corpse = ParseColorAttribute(element, "corpse", DefaultDimGray),
            Selection = ParseColorAttribute(element, "selection", DefaultGray),
            Minimap = ParseColorAttribute(element, "minimap", DefaultGray),
            Ui = ParseColorAttribute(element, "ui", DefaultGray)
        };
    }

    private static List<PlayerColorEntry> CloneColors(IEnumerable<PlayerColorEntry> source) =>
        source.Select(CloneColor).ToList();

    private static PlayerColorEntry CloneColor(PlayerColorEntry color) => new()
    {
        Number = color.Number,
        Objects = color.Objects,
        Corpse = color.Corpse,
        Selection = color.Selection,
        Minimap = color.Minimap,
        Ui = color.Ui
    };

    /// <summary>
    /// Copies the player list too, so the clamp in NormalizeMapping writes into the copy rather
    /// than into the shared template.
    /// </summary>
    private static CivColorMapping? CloneCivMapping(CivColorMapping? mapping)
    {
        if (mapping is null) return null;
        return new CivColorMapping
        {
            CivName = mapping.CivName,
            Players = mapping.Players.Select(p => new CivPlayerColor
            {
                PlayerNumber = p.PlayerNumber,
                ColorIndex = p.ColorIndex
            }).ToList()
        };
    }

    /// <summary>
    /// Expects exactly three space-separated decimal values from 0 to 255 for red, green and blue;
    /// any other input returns the fallback whole, never a partial colour. Example: 145 163 85
    /// parses, while 256 0 0 or 1 2 fall back. Alpha is fixed at 255 here, and ToColorString drops
    /// it again on save.
    /// </summary>
    private static Windows.UI.Color ParseColorAttribute(XElement element, string attributeName, Windows.UI.Color fallback)
    {
        var value = element.Attribute(attributeName)?.Value;
        if (string.IsNullOrWhiteSpace(value)) return fallback;

        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) return fallback;

        if (byte.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) &&
            byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) &&
            byte.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
        {
            return Windows.UI.Color.FromArgb(255, r, g, b);
        }

        return fallback;
    }

    /// <summary>
    /// A missing attribute gives null, which TryParse rejects, so the fallback is returned.
    /// </summary>
    private static int ParseIntAttribute(XElement element, string attributeName, int fallback)
    {
        return int.TryParse(
            element.Attribute(attributeName)?.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : fallback;
    }

    private static XElement EnsureSection(XElement root, string sectionName)
    {
        var section = root.Elements().FirstOrDefault(IsNamed(sectionName));
        if (section is not null) return section;

        section = new XElement(sectionName);
        root.Add(section);
        return section;
    }

    /// <summary>
    /// Removes only color children and appends the new ones after whatever remains, so in a section
    /// that also holds friendOrFoe elements the colours end up after them.
    /// </summary>
    private static void ReplaceColorElements(XElement section, IEnumerable<PlayerColorEntry> colors)
    {
        section.Elements().Where(IsNamed("color")).Remove();

        foreach (var color in colors.OrderBy(c => c.Number))
        {
            section.Add(new XElement("color",
                new XAttribute("num", color.Number),
                new XAttribute("objects", ToColorString(color.Objects)),
                new XAttribute("corpse", ToColorString(color.Corpse)),
                new XAttribute("selection", ToColorString(color.Selection)),
                new XAttribute("minimap", ToColorString(color.Minimap)),
                new XAttribute("ui", ToColorString(color.Ui))));
        }
    }

    private static string ToColorString(Windows.UI.Color color) => $"{color.R} {color.G} {color.B}";

    /// <summary>
    /// Reuses an existing file whatever the casing of its name; otherwise the default XML is
    /// written under the lowercase name.
    /// </summary>
    private static (string Path, bool CreatedDefaultFile) EnsurePlayerColorsFile(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);

        var playerColorsPath = FindNamedFile(dataFolder, PlayerColorsFileName)
                               ?? Path.Combine(dataFolder, PlayerColorsFileName);

        if (!File.Exists(playerColorsPath))
        {
            File.WriteAllText(playerColorsPath, DefaultPlayerColorsXml);
            return (playerColorsPath, true);
        }

        return (playerColorsPath, false);
    }

    /// <summary>
    /// Only the top level of the folder is searched, comparing names case-insensitively; if two
    /// names differ only in case, whichever the enumeration yields first is used.
    /// </summary>
    private static string? FindNamedFile(string folder, string fileName)
    {
        if (!Directory.Exists(folder)) return null;

        return Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Picks the data folder in this order: a data child of the mod folder, a data child of a
    /// ModData child, the ModData child itself, and otherwise a newly created data child, matching
    /// names case-insensitively. An empty string is returned only for a blank InstallPath;
    /// otherwise the mod folder is created if needed.
    /// </summary>
    private static string EnsureDataFolder(ModEntry mod)
    {
        var modFolder = string.IsNullOrWhiteSpace(mod.InstallPath)
            ? string.Empty
            : Path.GetFullPath(mod.InstallPath);

        if (string.IsNullOrWhiteSpace(modFolder))
            return string.Empty;

        if (!Directory.Exists(modFolder))
            Directory.CreateDirectory(modFolder);

        var directDataFolder = FindNamedChild(modFolder, "data");
        if (!string.IsNullOrWhiteSpace(directDataFolder))
            return directDataFolder;

        var modDataFolder = FindNamedChild(modFolder, "ModData");
        if (!string.IsNullOrWhiteSpace(modDataFolder))
            return FindNamedChild(modDataFolder, "data") ?? modDataFolder;

        var createdDataFolder = Path.Combine(modFolder, "data");
        Directory.CreateDirectory(createdDataFolder);
        return createdDataFolder;
    }

    private static string? FindNamedChild(string root, string folderName)
    {
        if (!Directory.Exists(root)) return null;

        return Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(d => string.Equals(
                Path.GetFileName(d)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                folderName,
                StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Compares local names case-insensitively, so any XML namespace is ignored and names such as
    /// Skirmish or COLOR match as well.
    /// </summary>
    private static Func<XElement, bool> IsNamed(string name) =>
        e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passes empty fallbacks, so the template holds exactly what the embedded XML declares, with
    /// sixteen as the colour count for clamping the civ tables.
    /// </summary>
    private static PlayerColorLoadResult BuildDefaultTemplate()
    {
        var document = XDocument.Parse(DefaultPlayerColorsXml);
        return new PlayerColorLoadResult
        {
            SkirmishColors = LoadColors(document, "skirmish", []),
            SpcColors = LoadColors(document, "spc", []),
            CivMappings = LoadCivMappings(document, [], 16, []),
            Document = document
        };
    }
}
