namespace Haruspis.Models;

/// <summary>
/// One player present on a mod's realtime topic.
/// </summary>
public sealed record ModPresencePlayerInfo(
    string PresenceKey,
    string UserId,
    string DisplayName,
    string? AvatarUrl,
    DateTimeOffset? StartedAt);

/// <summary>
/// The live player count and players of the observed mod.
/// </summary>
public sealed class ModPresenceCountChangedEventArgs : EventArgs
{
    public ModPresenceCountChangedEventArgs(string modId, int count, IReadOnlyList<ModPresencePlayerInfo> players)
    {
        ModId = modId;
        Count = count;
        Players = players;
    }

    public string ModId { get; }
    public int Count { get; }
    public IReadOnlyList<ModPresencePlayerInfo> Players { get; }
}

/// <summary>
/// The moderation list's filters; null means no filter.
/// </summary>
public sealed record ModerationFilter(string? Search, string? Status, bool? Listed);

public sealed record WorkshopRefreshResult(
    IReadOnlyList<ModEntry> Mods,
    int ModCount,
    int BaseGameCount,
    bool IsAvailable,
    string StatusText,
    bool FromStartup,
    bool HasConfigurationIssue,
    bool HasError);

public sealed record WorkshopFilterResult(
    IReadOnlyList<ModEntry> Mods,
    string? SelectedFilter,
    string? SelectedSortMode,
    bool HideInstalled);

public sealed record MyModsUpdatedEventArgs(IReadOnlyList<ModEntry> Mods, bool IsSignedIn, string? ErrorMessage);

public sealed record ModerationModsUpdatedEventArgs(IReadOnlyList<ModEntry> Mods, string? ErrorMessage);
