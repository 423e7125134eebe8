/*
 * Covers GameLauncher's launch targets and play sessions, and LibraryRules' pure decisions about
 * update flags, patch notes and refusals. The session test gives a copy of /bin/sleep a random
 * process name and starts it from the launcher's start callback. PlayAsync polls for that name,
 * times the process until it exits, and records the session length in PlaytimeService. A second
 * session test uses a start callback that does nothing, so no matching process ever appears and no
 * session is recorded. The LibraryRules tests call static methods on plain ModEntry and feed-entry
 * objects.
 */
using System.Diagnostics;
using Haruspis.Models;
using Haruspis.Platform;
using Haruspis.Services;

namespace Haruspis.Tests;

public class LibraryTests
{
    /// <summary>
    /// A copy of /bin/sleep under a unique name stands in for the game, so only this test's
    /// process matches the watched name.
    /// </summary>
    private static string CopySleepAsGame(string processName)
    {
        // The copy is given the unique process name, and owner read, write and execute bits are
        // set so it can run; these calls require a Unix system.
        var path = Path.Combine(TestEnvironment.NewFolder("game"), processName);
        File.Copy("/bin/sleep", path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task PlayStartsTheGameAndAddsTheSessionWhenItsProcessExits()
    {
        // "hwg" plus eight hex characters of a new Guid makes a name that no other process shares.
        var processName = "hwg" + Guid.NewGuid().ToString("N")[..8];
        var game = CopySleepAsGame(processName);
        var modId = Guid.NewGuid().ToString();
        var playtime = new PlaytimeService();
        string? launched = null;
        var launcher = new GameLauncher(
            playtime,
            target =>
            {
                launched = target;
                // sleep with argument 1 runs for about one second. Dispose releases only the
                // Process handle and does not stop the process.
                Process.Start(game, "1").Dispose();
            },
            pollInterval: TimeSpan.FromMilliseconds(50));

        var target = GameLauncher.BuildLaunchTarget("Steam", "459220", "Microsoft.BulldogThreshold_8wekyb3d8bbwe!xgameFinal");
        var length = await launcher.PlayAsync(modId, target, [processName]);

        Assert.Equal("steam://rungameid/459220", launched);
        Assert.NotNull(length);
        // The 500 ms to 10 s range allows for the 50 ms polling and process start-up around the
        // one-second sleep.
        Assert.InRange(length.Value, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(10));
        // The mod id is new, so its total playtime equals this one session.
        Assert.Equal(length.Value, playtime.GetPlaytime(modId).TotalPlaytime);
        Assert.NotNull(playtime.GetPlaytime(modId).LastPlayed);
    }

    [Fact]
    public void StoreTargetOpensTheGamesAppId()
    {
        // A Microsoft Store platform opens the third argument's app id through shell:AppsFolder.
        Assert.Equal(
            @"shell:AppsFolder\Microsoft.BulldogThreshold_8wekyb3d8bbwe!xgameFinal",
            GameLauncher.BuildLaunchTarget("Microsoft Store", "459220", "Microsoft.BulldogThreshold_8wekyb3d8bbwe!xgameFinal"));
    }

    [Fact]
    public async Task AGameThatNeverStartsEndsTheSessionWithoutPlayTime()
    {
        var modId = Guid.NewGuid().ToString();
        var playtime = new PlaytimeService();
        var launcher = new GameLauncher(playtime, _ => { }, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(100));

        // Nothing is launched, so no process ever matches the name, PlayAsync returns null, and
        // LastPlayed stays unset.
        Assert.Null(await launcher.PlayAsync(modId, "steam://rungameid/1", ["hwnever" + Guid.NewGuid().ToString("N")[..6]]));
        Assert.Null(playtime.GetPlaytime(modId).LastPlayed);
    }

    [Fact]
    public void ANewerWorkshopReleaseFlagsTheInstalledModAndItsCardAndAnEqualOneDoesNot()
    {
        // newer has no installed version. It matches workshop card "A" despite the case
        // difference, and that card's 1.1 is above its 1.0.
        var newer = new ModEntry { Id = "a", Version = "1.0" };
        // equal's installed 2.0 matches card b's 2.0, so its stale true flag is cleared.
        var equal = new ModEntry { Id = "b", Version = "2.0", InstalledVersion = "2.0", HasUpdate = true };
        // unknown has no workshop card, so its flag is left as it was.
        var unknown = new ModEntry { Id = "c", InstalledVersion = "1.0", HasUpdate = true };
        var workshop = new[] { new ModEntry { Id = "A", Version = "1.1" }, new ModEntry { Id = "b", Version = "2.0" } };

        // Returns true for this input, in which two flags change.
        Assert.True(LibraryRules.SyncUpdateFlags([newer, equal, unknown], workshop));

        Assert.True(newer.HasUpdate);
        // When InstalledVersion was empty, it is filled from Version.
        Assert.Equal("1.0", newer.InstalledVersion);
        Assert.False(equal.HasUpdate);
        Assert.True(unknown.HasUpdate);
        Assert.Equal([true, false], workshop.Select(card => card.HasUpdate));
    }

    [Fact]
    public void PatchNotesAreNewestFirstWithTheModIconWhenAnEntryHasNoHeader()
    {
        var entries = new[]
        {
            new SupabaseModFeedEntry { Title = "Old", OccurredOn = new DateOnly(2024, 1, 2), HeaderImageUrl = "https://img/old.png" },
            new SupabaseModFeedEntry { Title = "New", OccurredOn = new DateOnly(2024, 3, 4), EntryTag = "Patch", BodyMarkdown = "# Fixes" },
        };

        // Notes are ordered by OccurredOn, newest first. An entry with no header image takes the
        // mod icon passed as the second argument.
        var notes = LibraryRules.MapPatchNotes(entries, "https://img/icon.png");

        Assert.Equal(["New", "Old"], notes.Select(n => n.Title));
        Assert.Equal("https://img/icon.png", notes[0].ImagePath);
        Assert.Equal("# Fixes", notes[0].Markdown);
        Assert.Equal("https://img/old.png", notes[1].ImagePath);
    }

    [Fact]
    public void PlayOfAModWhoseFolderIsGoneIsRefused()
    {
        // The Gone folder is named but never created.
        var mod = new ModEntry { Name = "Gone", InstallPath = Path.Combine(TestEnvironment.NewFolder("mods"), "Gone") };

        // A mod whose folder is missing is refused with a message naming it. The base game skips
        // this check.
        Assert.Contains("Gone", LibraryRules.GetPlayRefusal(mod, isBaseGame: false));
        Assert.Null(LibraryRules.GetPlayRefusal(mod, isBaseGame: true));
    }

    [Fact]
    public void PackOfABaseGameIsRefused()
    {
        var baseGame = new ModEntry { Id = "hw1-base", InstallPath = TestEnvironment.NewFolder("base") };

        Assert.NotNull(LibraryRules.GetPackRefusal(baseGame, isBaseGame: true));
        // The same entry may be packed when it is not flagged as the base game.
        Assert.Null(LibraryRules.GetPackRefusal(baseGame, isBaseGame: false));
    }
}
