/*
 * Loads one mod by id through ISupabaseService into bindable state (Mod, Releases, FeedEntries and
 * the Games list) and sends each edit to the service through RunAsync. LoadAsync must come first:
 * it stores the id that RefreshAsync and Report use, fills Games once and then refreshes. RunAsync
 * needs a non-null Mod and hands the edit that mod's Id. Edits only set StatusMessage and never
 * reload Mod or the collections, so the caller calls RefreshAsync to show what was stored.
 */
using System.Collections.ObjectModel;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.Views;
using Serilog;

namespace Haruspis.ViewModels;

/// <summary>
/// The mod editor (ManageModWindow): one mod's details, its releases and feed entries, and the
/// calls that change them. A failed call is reported in StatusMessage, never thrown, except
/// cancellation of a load.
/// </summary>
public sealed class ManageModViewModel : ObservableViewModel
{
    private static readonly ILogger Logger = Log.ForContext<ManageModViewModel>();
    private readonly ISupabaseService _supabaseService;
    private SupabaseModWithLatestRelease? _mod;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Guid.Empty until LoadAsync runs, so a RefreshAsync called before it asks the service for the
    /// empty id.
    /// </summary>
    private Guid _modId;

    public ManageModViewModel(ISupabaseService supabaseService)
    {
        _supabaseService = supabaseService;
    }

    public SupabaseModWithLatestRelease? Mod
    {
        get => _mod;
        private set => Set(ref _mod, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public ObservableCollection<SupabaseGame> Games { get; } = new();
    public ObservableCollection<SupabaseModRelease> Releases { get; } = new();
    public ObservableCollection<SupabaseModFeedEntry> FeedEntries { get; } = new();

    public async Task LoadAsync(Guid modId, bool allowHidden, CancellationToken token)
    {
        // Stored before the games step, so RefreshAsync still gets the right id when loading the
        // games fails.
        _modId = modId;
        try
        {
            // Games first, so GameCombo holds the items before Mod.GameId selects one of them.
            if (Games.Count == 0)
            {
                // Games is filled only while it is empty, so a later LoadAsync keeps the first
                // list, and a load that left it empty is tried again on the next call.
                foreach (var game in await _supabaseService.GetGamesAsync(token))
                {
                    Games.Add(game);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report("Failed to load games", ex);
        }

        await RefreshAsync(allowHidden, token);
    }

    public async Task RefreshAsync(bool allowHidden, CancellationToken token)
    {
        try
        {
            // The three reads run one after another and nothing is assigned until all of them
            // return, so a failure in any of them leaves Mod and both lists as they were.
            var mod = await _supabaseService.GetModAsync(_modId, allowHidden, token);
            var releases = await _supabaseService.GetModReleasesAsync(_modId, allowHidden, token);
            var entries = await _supabaseService.GetModFeedEntriesAsync(_modId, allowHidden, token);
            if (mod is null)
            {
                // Mod is still set to null below, so RunAsync refuses every later edit until a
                // refresh finds the mod.
                StatusMessage = "Mod not found or not visible to you.";
            }

            // A successful refresh leaves StatusMessage alone, so the message from the last edit
            // stays on show.
            Mod = mod;
            Replace(Releases, releases);
            Replace(FeedEntries, entries);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report("Failed to load the mod", ex);
        }
    }

    public Task SaveDetailsAsync(ModUpdateDto dto, CancellationToken token) =>
        RunAsync(id => _supabaseService.UpdateModAsync(id, dto, token), "Details saved.", "Failed to save details");

    public Task ToggleListedAsync(bool isListed, CancellationToken token) =>
        RunAsync(id => _supabaseService.SetModListedAsync(id, isListed, token),
            isListed ? "Mod listed." : "Mod unlisted.", "Failed to change listing");

    public Task SetStatusAsync(string status, CancellationToken token) =>
        RunAsync(id => _supabaseService.SetModStatusAsync(id, status, token), $"Status set to {status}.", "Failed to set status");

    /// <summary>
    /// Only asks for confirmation in the status line; DeleteModAsync does not check that this was
    /// called.
    /// </summary>
    public void RequestDelete()
    {
        if (Mod is not null)
        {
            StatusMessage = $"Confirm to delete {Mod.Name}.";
        }
    }

    /// <summary>
    /// On success Mod still holds the deleted mod, so later edits still go out with its id until a
    /// refresh.
    /// </summary>
    public Task DeleteModAsync(CancellationToken token) =>
        RunAsync(id => _supabaseService.DeleteModAsync(id, token), "Mod deleted.", "Failed to delete the mod");

    /// <summary>
    /// Release and feed edits use their own ids and ignore the mod id that RunAsync passes, yet
    /// they still return false without calling the service while no mod is loaded.
    /// </summary>
    public Task ToggleReleaseListedAsync(Guid releaseId, bool isListed, CancellationToken token) =>
        RunAsync(_ => _supabaseService.SetReleaseListedAsync(releaseId, isListed, token),
            isListed ? "Release listed." : "Release unlisted.", "Failed to change the release listing");

    public Task DeleteReleaseAsync(Guid releaseId, CancellationToken token) =>
        RunAsync(_ => _supabaseService.DeleteReleaseAsync(releaseId, token), "Release deleted.", "Failed to delete the release");

    public Task UpdateReleaseAsync(Guid releaseId, ReleaseUpdateDto dto, CancellationToken token) =>
        RunAsync(_ => _supabaseService.UpdateReleaseAsync(releaseId, dto, token), "Release saved.", "Failed to save the release");

    public Task<bool> AddReleaseAsync(
        string version,
        string downloadUrl,
        DateOnly? releasedOn,
        string? summary,
        string? changelog,
        bool listed,
        CancellationToken token)
    {
        // The check runs before trimming, so a version of only spaces fails here; summary and
        // changelog are passed as given, untrimmed and possibly null.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl))
        {
            StatusMessage = "A release needs a version and a download URL.";
            return Task.FromResult(false);
        }

        var release = new ReleaseUpdateDto
        {
            Version = version.Trim(),
            DownloadUrl = downloadUrl.Trim(),
            ReleasedOn = releasedOn,
            ReleaseSummary = summary,
            ChangelogMarkdown = changelog,
            IsListed = listed
        };
        return RunAsync(id => _supabaseService.AddReleaseAsync(id, release, token), "Release added.", "Failed to add the release");
    }

    public Task ToggleFeedListedAsync(Guid entryId, bool isListed, CancellationToken token) =>
        RunAsync(_ => _supabaseService.SetFeedEntryListedAsync(entryId, isListed, token),
            isListed ? "Feed entry listed." : "Feed entry unlisted.", "Failed to change the feed entry listing");

    public Task DeleteFeedEntryAsync(Guid entryId, CancellationToken token) =>
        RunAsync(_ => _supabaseService.DeleteFeedEntryAsync(entryId, token), "Feed entry deleted.", "Failed to delete the feed entry");

    public Task UpdateFeedEntryAsync(Guid entryId, FeedEntryUpdateDto dto, CancellationToken token) =>
        RunAsync(_ => _supabaseService.UpdateFeedEntryAsync(entryId, dto, token), "Feed entry saved.", "Failed to save the feed entry");

    public Task<bool> AddFeedEntryAsync(
        DateOnly occurredOn,
        string tag,
        string title,
        string? summary,
        string? headerImage,
        string? body,
        bool listed,
        CancellationToken token)
    {
        // As with releases, a failed check returns a completed false without calling the service.
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(tag))
        {
            StatusMessage = "A feed entry needs a title and a tag.";
            return Task.FromResult(false);
        }

        return RunAsync(async id =>
        {
            var request = new AddFeedEntryRequest
            {
                Mod = new ModEntry { Id = id.ToString(), Name = Mod?.Name ?? string.Empty },
                OccurredOn = occurredOn,
                EntryTag = tag.Trim(),
                Title = title.Trim(),
                Summary = summary,
                HeaderImageUrl = headerImage,
                BodyMarkdown = body
            };
            var entry = await _supabaseService.AddFeedEntryAsync(request, token);
            // The request has no listed field, so a choice other than the stored default is
            // applied afterwards.
            if (entry.IsListed != listed)
            {
                // If this second call fails, the entry already exists with the stored listing
                // while the status reports the add as failed.
                await _supabaseService.SetFeedEntryListedAsync(entry.Id, listed, token);
            }
        }, "Feed entry added.", "Failed to add the feed entry");
    }

    /// <summary>
    /// Runs one change against the loaded mod; true when it went through.
    /// </summary>
    private async Task<bool> RunAsync(Func<Guid, Task> call, string success, string failure)
    {
        // With no mod loaded the result is false and StatusMessage is left unchanged.
        if (Mod is null)
        {
            return false;
        }

        try
        {
            await call(Mod.Id);
            StatusMessage = success;
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Report(failure, ex);
            return false;
        }
    }

    private void Report(string failure, Exception ex)
    {
        // Logs _modId, the id given to the last LoadAsync.
        Logger.Error(ex, "{Failure} for mod {ModId}", failure, _modId);
        // For example, a failed save reads "Failed to save details: " followed by the exception's
        // message.
        StatusMessage = $"{failure}: {ex.Message}";
    }
}
