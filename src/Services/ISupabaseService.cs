/*
 * Declares the contract for the app's backend client, which covers sign-in state, workshop and
 * game reads, management of mods, releases and feed entries, usage counters and the Looking To
 * Play timestamp. Callers read the synchronous session properties and make the remaining calls
 * asynchronously. Every asynchronous member takes an optional cancellation token that defaults to
 * none. Ids are Guids here, while ModEntry keeps its Id as a string, so callers convert between
 * the two.
 */
using Haruspis.Models;
using Haruspis.Views;

namespace Haruspis.Services;

/// <summary>
/// The app's client of its Supabase backend: session, workshop catalogue, the creator's and the
/// moderators' mod management, play counts and Looking To Play.
/// </summary>
public interface ISupabaseService
{
    bool IsSignedIn { get; }
    bool IsModerator { get; }
    /// <summary>
    /// Both are nullable, so a caller reading them must handle the case where no session or profile
    /// is held.
    /// </summary>
    SupabaseSession? CurrentSession { get; }
    SupabaseProfile? CurrentProfile { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SignInWithDiscordAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Results come a page at a time: page and pageSize pick the slice, and the filters and orderBy
    /// are passed through as given.
    /// </summary>
    Task<IReadOnlyList<SupabaseWorkshopModCard>> GetWorkshopModCardsAsync(
        Guid? gameId,
        Guid? platformId,
        string? search,
        string? orderBy,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupabaseGame>> GetGamesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupabaseModWithLatestRelease>> GetMyModsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The three filters match the fields of ModerationFilter, where null means no filter.
    /// </summary>
    Task<IReadOnlyList<SupabaseModWithLatestRelease>> GetAllModsForModerationAsync(
        string? search,
        string? status,
        bool? listed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// With allowHidden false, the mod as the public sees it (listed and published, else null);
    /// with it true, as its owner or a moderator sees it.
    /// </summary>
    Task<SupabaseModWithLatestRelease?> GetModAsync(Guid modId, bool allowHidden, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupabaseModRelease>> GetModReleasesAsync(Guid modId, bool includeUnlisted, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupabaseModFeedEntry>> GetModFeedEntriesAsync(Guid modId, bool includeUnlisted, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the created mod as the same type GetModAsync returns, so the caller needs no second
    /// fetch to show it.
    /// </summary>
    Task<SupabaseModWithLatestRelease> CreateModAsync(string name, Guid gameId, string? summary, CancellationToken cancellationToken = default);
    Task UpdateModAsync(Guid modId, ModUpdateDto update, CancellationToken cancellationToken = default);
    Task SetModListedAsync(Guid modId, bool isListed, CancellationToken cancellationToken = default);
    Task SetModStatusAsync(Guid modId, string status, CancellationToken cancellationToken = default);
    Task DeleteModAsync(Guid modId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases and feed entries each follow the same pattern: add returns the stored record, then
    /// update, listing and delete work by that record's own id rather than the mod's.
    /// </summary>
    Task<SupabaseModRelease> AddReleaseAsync(Guid modId, ReleaseUpdateDto release, CancellationToken cancellationToken = default);
    Task UpdateReleaseAsync(Guid releaseId, ReleaseUpdateDto update, CancellationToken cancellationToken = default);
    Task SetReleaseListedAsync(Guid releaseId, bool isListed, CancellationToken cancellationToken = default);
    Task DeleteReleaseAsync(Guid releaseId, CancellationToken cancellationToken = default);

    Task<SupabaseModFeedEntry> AddFeedEntryAsync(AddFeedEntryRequest request, CancellationToken cancellationToken = default);
    Task UpdateFeedEntryAsync(Guid entryId, FeedEntryUpdateDto update, CancellationToken cancellationToken = default);
    Task SetFeedEntryListedAsync(Guid entryId, bool isListed, CancellationToken cancellationToken = default);
    Task DeleteFeedEntryAsync(Guid entryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// These take the mod's Guid, so a ModEntry's string Id must be parsed first.
    /// </summary>
    Task RecordModClickAsync(Guid modId, CancellationToken cancellationToken = default);
    Task RecordModPlayAsync(Guid modId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The Discord webhook and matchmaking role that Looking To Play posts with; null when none is
    /// configured.
    /// </summary>
    Task<DiscordLtpConfiguration?> GetDiscordLtpConfigurationAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no send time is stored; the setter only takes a non-null time, so this
    /// interface cannot clear it.
    /// </summary>
    Task<DateTimeOffset?> GetLastLookingToPlaySentAtAsync(CancellationToken cancellationToken = default);
    Task SetLastLookingToPlaySentAtAsync(DateTimeOffset sentAt, CancellationToken cancellationToken = default);
}
