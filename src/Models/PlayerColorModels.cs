/*
 * Plain data holders for player color settings: per-player color entries, per-civilization lists
 * pairing player numbers with color indexes, and a result object that bundles the loaded lists
 * with the XML document they were read from.
 */
namespace Haruspis.Models;

using System.Xml.Linq;

public class PlayerColorEntry
{
    public int Number { get; set; }
    /// <summary>
    /// Each entry carries five separate colors, one for each use named by the properties, so
    /// callers choose a color by property rather than by position.
    /// </summary>
    public Windows.UI.Color Objects { get; set; }
    public Windows.UI.Color Corpse { get; set; }
    public Windows.UI.Color Selection { get; set; }
    public Windows.UI.Color Minimap { get; set; }
    public Windows.UI.Color Ui { get; set; }
}

public class CivPlayerColor
{
    public int PlayerNumber { get; set; }
    public int ColorIndex { get; set; }
}

public class CivColorMapping
{
    public string CivName { get; set; } = string.Empty;
    public List<CivPlayerColor> Players { get; set; } = new();
}

public class PlayerColorLoadResult
{
    public string DataFolder { get; set; } = string.Empty;
    public string PlayerColorsPath { get; set; } = string.Empty;
    public List<PlayerColorEntry> SkirmishColors { get; set; } = new();
    public List<PlayerColorEntry> SpcColors { get; set; } = new();
    public List<CivColorMapping> CivMappings { get; set; } = new();
    /// <summary>
    /// Starts as an empty document rather than null.
    /// </summary>
    public XDocument Document { get; set; } = new();
    public bool CreatedDefaultFile { get; set; }
}
