using Haruspis.Models;

namespace Haruspis.Services;

/// <summary>
/// The library's rules that need no window: update detection, the patch-notes list and the checks
/// that refuse play or pack.
/// </summary>
public static class LibraryRules
{
    /// <summary>
    /// Fills a blank installed version from the version recorded at install, then flags each
    /// installed mod, and its workshop card, whose workshop entry (same id) carries a different,
    /// non-blank version. Mods with no workshop entry keep their flag. Returns whether any installed
    /// record changed.
    /// </summary>
    public static bool SyncUpdateFlags(IEnumerable<ModEntry> installedMods, IEnumerable<ModEntry> workshopMods)
    {
        var latest = workshopMods
            .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var mod in installedMods)
        {
            if (string.IsNullOrWhiteSpace(mod.InstalledVersion) && !string.IsNullOrWhiteSpace(mod.Version))
            {
                mod.InstalledVersion = mod.Version;
                changed = true;
            }

            if (!latest.TryGetValue(mod.Id, out var card))
            {
                continue;
            }

            var hasUpdate = !string.IsNullOrWhiteSpace(card.Version) &&
                            !string.Equals(card.Version.Trim(), mod.InstalledVersion.Trim(), StringComparison.OrdinalIgnoreCase);
            changed |= hasUpdate != mod.HasUpdate;
            mod.HasUpdate = hasUpdate;
            card.HasUpdate = hasUpdate;
        }

        return changed;
    }

    /// <summary>
    /// Maps a mod's feed entries to activity items, newest first; an entry without a header image
    /// shows the mod's icon.
    /// </summary>
    public static IReadOnlyList<ActivityEntry> MapPatchNotes(IEnumerable<SupabaseModFeedEntry> entries, string fallbackImage)
    {
        return entries
            .OrderByDescending(e => e.OccurredOn)
            .Select(e => new ActivityEntry
            {
                Title = e.Title,
                ImagePath = string.IsNullOrWhiteSpace(e.HeaderImageUrl) ? fallbackImage : e.HeaderImageUrl,
                Date = e.OccurredOn,
                Tag = e.EntryTag,
                Summary = e.Summary ?? string.Empty,
                Markdown = e.BodyMarkdown ?? string.Empty,
            })
            .ToList();
    }

    /// <summary>
    /// Why a mod cannot be played, or null when it can: a mod (not a base game) whose folder is
    /// gone is refused.
    /// </summary>
    public static string? GetPlayRefusal(ModEntry mod, bool isBaseGame)
    {
        return isBaseGame || (!string.IsNullOrWhiteSpace(mod.InstallPath) && Directory.Exists(mod.InstallPath))
            ? null
            : $"The files of {mod.DisplayName} are missing. Reinstall it from the Workshop or scan your mods folder.";
    }

    /// <summary>
    /// Why a mod's files cannot be packed, or null when they can: base games and mods not on disk
    /// are refused.
    /// </summary>
    public static string? GetPackRefusal(ModEntry mod, bool isBaseGame)
    {
        if (isBaseGame)
        {
            return "The base game's files are not managed by Haruspis, so they cannot be packed.";
        }

        return string.IsNullOrWhiteSpace(mod.InstallPath) || !Directory.Exists(mod.InstallPath)
            ? "This mod is not installed locally."
            : null;
    }
}
