/*
 * Records how long one mod has been played in total and when it was last played, and converts that
 * record to and from a mod XML element whose id attribute holds the mod identifier.
 */
using System.Xml.Linq;

namespace Haruspis.Models;

public class ModPlaytime
{
    public string ModId { get; set; } = string.Empty;
    public TimeSpan TotalPlaytime { get; set; }
    public DateTime? LastPlayed { get; set; }

    public XElement ToXml()
    {
        // Playtime is stored in minutes with their fraction, so sessions shorter than a minute
        // still add up.
        return new XElement("mod",
            new XAttribute("id", ModId),
            new XElement("totalPlaytimeMinutes", TotalPlaytime.TotalMinutes),
            new XElement("lastPlayed", LastPlayed?.ToString("o") ?? string.Empty)
        );
    }

    public static ModPlaytime FromXml(XElement element)
    {
        // A missing id attribute gives an empty ModId rather than null.
        var result = new ModPlaytime
        {
            ModId = (string?)element.Attribute("id") ?? string.Empty
        };

        // An absent totalPlaytimeMinutes element counts as zero minutes; a stored 90.5 reads back
        // as 1 hour 30 minutes 30 seconds.
        double minutes = (double?)element.Element("totalPlaytimeMinutes") ?? 0;
        result.TotalPlaytime = TimeSpan.FromMinutes(minutes);

        var lastPlayedStr = (string?)element.Element("lastPlayed");
        // Empty or unparseable text leaves LastPlayed null instead of failing the load.
        if (!string.IsNullOrWhiteSpace(lastPlayedStr) && DateTime.TryParse(lastPlayedStr, out var lastPlayed))
        {
            result.LastPlayed = lastPlayed;
        }

        return result;
    }
}
