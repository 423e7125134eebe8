using System.Collections.Concurrent;
using System.Net;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Shell.Controllers;
using Haruspis.ViewModels;
using Serilog;
using SupabaseStandIn;

namespace Haruspis.Tests;

/// <summary>
/// The app's Supabase client and the classes on top of it, against the Supabase stand-in started
/// on a free loopback port for each test.
/// </summary>
public sealed class SupabaseTests : StandInTestBase
{
    /// <summary>
    /// Fixed mod id. The presence test uses its string form as the key that players join.
    /// </summary>
    private static readonly Guid AgeOfReach = Guid.Parse("d0000000-0000-4000-8000-000000000001");
    private static readonly Guid BlitzRedux = Guid.Parse("d0000000-0000-4000-8000-000000000003");

    [Fact]
    public async Task WorkshopRefreshFiltersSortsHidesInstalledAndHighlightsPopular()
    {
        // The filter and sort are set before the refresh, so the first WorkshopFilterApplied
        // already shows only Halo Wars 1 mods in name order.
        var viewModel = new WorkshopViewModel { SelectedFilter = "Halo Wars 1", SelectedSortMode = "Sort by Name" };
        var coordinator = NewCoordinator(NewService(), viewModel);
        WorkshopRefreshResult? refreshed = null;
        WorkshopFilterResult? shown = null;
        coordinator.WorkshopRefreshed += (_, result) => refreshed = result;
        // Both handlers overwrite their local on every raise, so after ApplyWorkshopFilter below,
        // `shown` holds the newest result.
        coordinator.WorkshopFilterApplied += (_, result) => shown = result;

        await coordinator.RefreshWorkshopAsync(fromStartup: true);

        // The refresh counts 3 mods across 2 base games. The filter then leaves 2 of them, as the
        // next assertion shows.
        Assert.Equal((3, 2, true, false), (refreshed!.ModCount, refreshed.BaseGameCount, refreshed.IsAvailable, refreshed.HasError));
        Assert.Equal(["Age of Reach", "Covenant Rebalance"], shown!.Mods.Select(m => m.Name));
        Assert.True(shown.Mods[0].IsPopular);
        Assert.Equal("1.1.0", shown.Mods[0].Version);

        // Marks the first shown mod installed, then reapplies the filter with HideInstalled on.
        // Age of Reach drops out, and the popular flag is kept on what remains.
        shown.Mods[0].SetInstalled(true);
        viewModel.HideInstalled = true;
        coordinator.ApplyWorkshopFilter();

        Assert.Equal(["Covenant Rebalance"], shown.Mods.Select(m => m.Name));
        Assert.True(shown.Mods[0].IsPopular);
    }

    [Fact]
    public async Task SignInAndOutThroughAuthController()
    {
        var storage = new MemoryStorage();
        var service = NewService(storage);
        var coordinator = NewCoordinator(service);
        var statuses = new List<string>();
        var signedOut = false;
        // Status lines go into `statuses`, the last callback records the sign-out, and the mod
        // count is read live from the coordinator.
        var controller = new AuthController(
            Log.Logger, service, coordinator, () => false, () => true, () => coordinator.MyMods.Count, statuses.Add,
            () => Task.CompletedTask, () => Task.CompletedTask, () => Task.CompletedTask, () => { }, _ => { }, () => signedOut = true);

        await controller.SignInAsync();

        Assert.Equal("Signed in. You can now manage your mods.", statuses.Last());
        Assert.Equal("Sergeant Forge", service.CurrentProfile!.DisplayName);
        Assert.Equal(4, coordinator.MyMods.Count);
        // A non-empty store shows the session was saved at sign-in. It must be empty again after
        // sign-out.
        Assert.NotEmpty(storage.Values);

        await controller.SignOutAsync();

        Assert.Equal("Signed out.", statuses.Last());
        Assert.True(signedOut);
        Assert.False(service.IsSignedIn);
        Assert.Empty(coordinator.MyMods);
        Assert.Empty(storage.Values);
    }

    [Fact]
    public async Task MyModsIncludeHiddenOnesAndModerationListIsForModeratorsOnly()
    {
        var creator = NewCoordinator(await SignedInAsync("creator"));
        await creator.LoadMyModsAsync();
        // A creator asking for the moderation list gets nothing back rather than an error.
        await creator.LoadModerationModsAsync(new ModerationFilter(null, "draft", null));

        Assert.Equal(["Age of Reach", "Covenant Rebalance", "Forerunner Maps", "Hidden Beta"], creator.MyMods.Select(m => m.Name).Order());
        // The creator's own list shows the 1.2.0-beta release of Age of Reach, while the workshop
        // test sees 1.1.0 for the same mod.
        Assert.Equal("1.2.0-beta", creator.MyMods.Single(m => m.Name == "Age of Reach").Version);
        Assert.Empty(creator.ModerationMods);

        var moderator = NewCoordinator(await SignedInAsync("moderator"));
        await moderator.LoadModerationModsAsync(new ModerationFilter(null, "draft", false));
        Assert.Equal(["Flood Overhaul", "Forerunner Maps"], moderator.ModerationMods.Select(m => m.Name).Order());

        // "FLOOD" still finds "Flood Overhaul", so the name filter ignores case.
        await moderator.LoadModerationModsAsync(new ModerationFilter("FLOOD", null, null));
        Assert.Equal(["Flood Overhaul"], moderator.ModerationMods.Select(m => m.Name));
    }

    [Fact]
    public async Task ChangeThatReachesNoRowIsRefused()
    {
        var creator = await SignedInAsync("creator");

        // Row security hides the row, or it is gone: the write changes nothing and is refused.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => creator.SetModListedAsync(Guid.NewGuid(), true));

        Assert.Equal(HttpStatusCode.Forbidden, missing.StatusCode);
    }

    [Fact]
    public async Task InitializeRestoresAndRefreshesTheSavedSessionAndDropsARejectedOne()
    {
        var storage = new MemoryStorage();
        var first = await SignedInAsync("moderator", storage);
        // Overwrites the stored expiry so the saved session looks expired. InitializeAsync must
        // then refresh it, which the differing access token below confirms.
        storage.Values[storage.Values.Keys.Single(k => k.Contains("expires"))] = "0";
        var stale = new MemoryStorage();
        // Copies the store before the restore uses its refresh token, so `stale` keeps that token
        // for the refused second attempt.
        foreach (var pair in storage.Values) stale.Values[pair.Key] = pair.Value;

        var restored = NewService(storage);
        await restored.InitializeAsync();

        Assert.True(restored.IsModerator);
        Assert.Equal("Oracle", restored.CurrentProfile!.DisplayName);
        Assert.NotEqual(first.CurrentSession!.AccessToken, restored.CurrentSession!.AccessToken);

        // The refresh token was used by the restore above, so a second restore from it is refused.
        var rejected = NewService(stale);
        await rejected.InitializeAsync();

        Assert.False(rejected.IsSignedIn);
        // A refused restore clears the stored session as well as leaving the service signed out.
        Assert.Empty(stale.Values);
    }

    [Fact]
    public async Task CallsThatFindTheSessionExpiredTogetherRefreshItOnce()
    {
        var creator = await SignedInAsync("creator");
        // Forces the session to count as expired, so all three concurrent calls below meet an
        // expired session at once.
        creator.CurrentSession!.ExpiresAt = DateTimeOffset.MinValue;

        await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => creator.GetMyModsAsync()));

        // Passing needs the session to end up with a future expiry after the parallel calls.
        Assert.True(creator.CurrentSession.ExpiresAt > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task LivePresenceTellsTheObserverWhoPlaysTheMod()
    {
        var tracker = await SignedInAsync("creator");
        var observer = await SignedInAsync("moderator");
        using var trackerPresence = new SupabaseRealtimeModPresenceService(Options());
        using var observerPresence = new SupabaseRealtimeModPresenceService(Options());
        var changes = new ConcurrentQueue<ModPresenceCountChangedEventArgs>();
        observerPresence.PresenceCountChanged += (_, e) => changes.Enqueue(e);
        var modId = AgeOfReach.ToString();

        // The observer passes the mod id as the first argument, the tracker as the second. Only
        // the observer subscribes to count changes.
        await observerPresence.UpdateAsync(modId, null, observer.CurrentSession, observer.CurrentProfile, CancellationToken.None);
        await trackerPresence.UpdateAsync(null, modId, tracker.CurrentSession, tracker.CurrentProfile, CancellationToken.None);
        var joined = await NextAsync(changes, e => e.Count == 1);

        Assert.Equal("Sergeant Forge", joined.Players.Single().DisplayName);

        // The same user on a second client adds a meta to the same key; when that client leaves,
        // the first one still plays.
        using var secondClientPresence = new SupabaseRealtimeModPresenceService(Options());
        await secondClientPresence.UpdateAsync(null, modId, tracker.CurrentSession, tracker.CurrentProfile, CancellationToken.None);
        // A second client of the same user raises an event, but the count stays at 1 because both
        // share one presence key.
        await NextAsync(changes, e => e.Count == 1);
        await secondClientPresence.UpdateAsync(null, null, tracker.CurrentSession, tracker.CurrentProfile, CancellationToken.None);
        Assert.Equal("Sergeant Forge", (await NextAsync(changes, _ => true)).Players.Single().DisplayName);

        await trackerPresence.UpdateAsync(null, null, tracker.CurrentSession, tracker.CurrentProfile, CancellationToken.None);
        Assert.Empty((await NextAsync(changes, e => e.Count == 0)).Players);
    }

    /// <summary>
    /// Polls the queue every 20 ms for up to 10,000 ms of delays, which is 500 rounds. It returns
    /// the first event that matches and throws TimeoutException if none arrives.
    /// </summary>
    private static async Task<ModPresenceCountChangedEventArgs> NextAsync(
        ConcurrentQueue<ModPresenceCountChangedEventArgs> changes,
        Func<ModPresenceCountChangedEventArgs, bool> match)
    {
        for (var waited = 0; waited < 10_000; waited += 20)
        {
            while (changes.TryDequeue(out var change))
            {
                // Events that don't match are dequeued and lost, so a later call cannot see them.
                if (match(change)) return change;
            }

            await Task.Delay(20);
        }

        throw new TimeoutException("No matching presence change arrived.");
    }
}
