/*
 * Drives a creator's and a moderator's work on mods through ManageModViewModel,
 * ModPreviewViewModel and WorkshopCoordinator, against the Supabase server that StandInTestBase
 * starts for each test. Each test signs in one of the server's seeded users by key, then acts
 * through the view models and reads the result back from the server. The first test creates a mod,
 * publishes and lists it, adds two releases and a feed entry, unlists one release, and then
 * compares the public preview with the owner's view. The other tests check that a blank version or
 * a save by a non-owner is refused and leaves the stored mod unchanged, and that publishing
 * removes a draft from the draft-filtered moderation list.
 */
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.ViewModels;
using SupabaseStandIn;

namespace Haruspis.Tests;

/// <summary>
/// The creator page and moderation through the mod editor's and preview's view models and the
/// coordinator, against the Supabase stand-in.
/// </summary>
public sealed class CreatorTests : StandInTestBase
{
    /// <summary>
    /// Id of a mod in the server's seed data. These tests rely on it having three releases, being
    /// named Age of Reach, and not being owned by the player user.
    /// </summary>
    private static readonly Guid AgeOfReach = Guid.Parse("d0000000-0000-4000-8000-000000000001");
    /// <summary>
    /// Release URLs append a version and ".zip", so Url + "1.0.zip" is the download link for
    /// version 1.0.
    /// </summary>
    private const string Url = "https://mods.standin.invalid/scarab-";

    [Fact]
    public async Task CreatedModWithAnUnlistedReleaseShowsItToTheOwnerOnly()
    {
        var creator = await SignedInAsync("creator");
        var coordinator = NewCoordinator(creator);
        var mod = await creator.CreateModAsync("Scarab Run", Hw2, "Race the scarab.");
        coordinator.AddMyMod(mod);
        // A new mod is an unlisted draft, hidden from the public until published and listed.
        var preview = new ModPreviewViewModel(creator);
        // With showPublic true, the new draft is not visible, so Mod stays null.
        await preview.LoadAsync(mod.Id, showPublic: true, CancellationToken.None);
        Assert.Null(preview.Mod);
        var manage = new ManageModViewModel(creator);
        // allowHidden lets the owner load the draft that the public preview could not see.
        await manage.LoadAsync(mod.Id, allowHidden: true, CancellationToken.None);

        // The mod must be both published and listed before the public preview shows it.
        await manage.SetStatusAsync("published", CancellationToken.None);
        await manage.ToggleListedAsync(true, CancellationToken.None);
        Assert.True(await manage.AddReleaseAsync("1.0", Url + "1.0.zip", new DateOnly(2024, 1, 1), "First", null, true, CancellationToken.None));
        Assert.True(await manage.AddReleaseAsync("1.1", Url + "1.1.zip", new DateOnly(2024, 2, 1), null, null, true, CancellationToken.None));
        Assert.True(await manage.AddFeedEntryAsync(new DateOnly(2024, 2, 1), "Update", "Scarabs race", null, null, "Body", true, CancellationToken.None));
        // The refresh fills manage.Releases with the ids of the two new releases, which the next
        // line needs in order to find 1.1.
        await manage.RefreshAsync(allowHidden: true, CancellationToken.None);
        await manage.ToggleReleaseListedAsync(manage.Releases.Single(r => r.Version == "1.1").Id, false, CancellationToken.None);

        await preview.LoadAsync(mod.Id, showPublic: true, CancellationToken.None);
        // The public view drops the unlisted 1.1, so the latest download falls back to the 1.0
        // zip. The slug comes from the name, so "Scarab Run" becomes "scarab-run".
        Assert.Equal(["1.0"], preview.Releases.Select(r => r.Version));
        Assert.Equal((Url + "1.0.zip", "scarab-run"), (preview.Mod!.LatestDownloadUrl, preview.Mod.Slug));

        await preview.LoadAsync(mod.Id, showPublic: false, CancellationToken.None);
        // The owner view returns both releases. They are sorted because the return order is not
        // what is being checked, and LatestVersion still reports the unlisted 1.1.
        Assert.Equal(["1.0", "1.1"], preview.Releases.Select(r => r.Version).Order());
        Assert.Equal("1.1", preview.Mod!.LatestVersion);
        Assert.Equal("Scarabs race", manage.FeedEntries.Single().Title);
        // The mod is in MyMods because of the AddMyMod call made right after it was created.
        Assert.Contains(coordinator.MyMods, m => m.Name == "Scarab Run");
    }

    [Fact]
    public async Task BlankReleaseVersionIsRefusedAndNothingIsSent()
    {
        var manage = new ManageModViewModel(await SignedInAsync("creator"));
        await manage.LoadAsync(AgeOfReach, allowHidden: true, CancellationToken.None);

        // A version made only of spaces counts as blank, so the call returns false and sets a
        // status message that mentions the version.
        Assert.False(await manage.AddReleaseAsync("  ", Url + "2.0.zip", null, null, null, true, CancellationToken.None));
        Assert.Contains("version", manage.StatusMessage);

        await manage.RefreshAsync(allowHidden: true, CancellationToken.None);
        // The count is still the seeded three, so nothing was stored.
        Assert.Equal(3, manage.Releases.Count);
    }

    [Fact]
    public async Task ModeratorPublishesADraftFoundWithTheStatusFilter()
    {
        var moderator = await SignedInAsync("moderator");
        var coordinator = NewCoordinator(moderator);
        IReadOnlyList<ModEntry>? listed = null;
        // The handler replaces listed on each update, so after the second load it holds the newer
        // list.
        coordinator.ModerationModsUpdated += (_, e) => listed = e.Mods.ToList();
        await coordinator.LoadModerationModsAsync(new ModerationFilter(null, "draft", null));
        var flood = listed!.Single(m => m.Name == "Flood Overhaul");

        var manage = new ManageModViewModel(moderator);
        await manage.LoadAsync(Guid.Parse(flood.Id), allowHidden: true, CancellationToken.None);
        await manage.SetStatusAsync("published", CancellationToken.None);
        // After publishing, the reload lists only Forerunner Maps, showing that Flood Overhaul has
        // left the list.
        await coordinator.LoadModerationModsAsync();

        Assert.Equal(["Forerunner Maps"], listed!.Select(m => m.Name));
    }

    [Fact]
    public async Task NonOwnersSaveIsRefusedAndReported()
    {
        var manage = new ManageModViewModel(await SignedInAsync("player"));
        await manage.LoadAsync(AgeOfReach, allowHidden: true, CancellationToken.None);

        // The player does not own this mod. The save throws nothing and reports the failure
        // through StatusMessage.
        await manage.SaveDetailsAsync(new ModUpdateDto { Name = "Taken" }, CancellationToken.None);
        Assert.StartsWith("Failed to save details", manage.StatusMessage);

        await manage.RefreshAsync(allowHidden: true, CancellationToken.None);
        // Reloading from the server shows the name was not changed.
        Assert.Equal("Age of Reach", manage.Mod!.Name);
    }
}
