/*
 * Runs the library page: play, platform choice, uninstall, verify, pack, patch notes, mod updates
 * and keyboard or gamepad movement. A play goes through a chain of gates, prepares the game's
 * files for the mod's game, then awaits GameLauncher with navigation locked and Discord and
 * live-player presence set, undoing all of that in a finally block. Switching the first game's
 * platform rewrites every installed first-game mod, the preferences and the sidebar entries.
 * Packing runs compact.exe on a worker thread, and updates download and reinstall a mod, then
 * rebuild its sidebar entry. The methods share _selectedMod, _isPlaying, _navigationLocked and the
 * stored _preferences.InstalledMods list.
 */
using System.Diagnostics;
using CommunityToolkit.WinUI.UI.Controls;
using Haruspis.Models;
using Haruspis.Platform;
using Haruspis.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Haruspis;

/// <summary>
/// MainWindow's part for the library's play, platform, uninstall, verify, pack, patch notes, mod updates and keyboard navigation.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Created in InitializeLibrary and used for every launch.
    /// </summary>
    private GameLauncher _gameLauncher = null!;
    /// <summary>
    /// True from just before the launch await until the game ends; it blocks a second play, and
    /// PerformUpdateAsync restores _navigationLocked from it.
    /// </summary>
    private bool _isPlaying;
    /// <summary>
    /// The session fields are set only while a game runs; SyncRealtimeModPresenceAsync reports the
    /// mod id only while _isPlaying is true.
    /// </summary>
    private string? _activePlaySessionModId;
    private DateTimeOffset? _activePlaySessionStart;
    // The hidden first-game mod the player colour editor last edited for the base game.
    private string? _hiddenHw1ModPath;
    private string? _hiddenHw1ModPlatform;

    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeLibrary()
    {
        // The launcher is handed the playtime service at construction.
        _gameLauncher = new GameLauncher(_playtimeService);

        LibraryView.ModsListItemClick += ModsList_ItemClick;
        LibraryView.ModItemRightTapped += ModItem_RightTapped;
        LibraryView.ModContextUninstallRequested += ModContextUninstall_Click;
        LibraryView.PlayRequested += PlayButton_Click;
        LibraryView.PlatformSelectRequested += PlatformSelectButton_Click;
        LibraryView.PlatformMenuItemRequested += PlatformMenuItem_Click;
        LibraryView.PackRequested += PackSelectedButton_Click;
        LibraryView.VerifyRequested += VerifySelectedButton_Click;
        LibraryView.UninstallRequested += UninstallSelectedButton_Click;
        LibraryView.SkinTeaserRequested += SkinTeaserButton_Click;
        // Only clicks on an ActivityEntry open the patch notes dialog; other items are ignored.
        LibraryView.ActivityItemClickRequested += async (_, args) =>
        {
            if (args.ClickedItem is ActivityEntry entry)
            {
                await ShowPatchNotesDialogAsync(entry);
            }
        };

        // The sidebar's shared context menu has no binding of its own, so the mod it opens on is
        // handed to its items, which ModContextUninstall_Click reads from Tag.
        if (LibraryView.Resources.TryGetValue("ModContextFlyout", out var resource) && resource is MenuFlyout contextMenu)
        {
            // Tags are rewritten on every opening, so they name the mod under the current
            // right-click rather than the previous one.
            contextMenu.Opening += (_, _) =>
            {
                foreach (var item in contextMenu.Items)
                {
                    item.Tag = contextMenu.Target?.DataContext;
                }
            };
        }
    }

    /// <summary>
    /// Any game string with a '1' counts as the first game, e.g. "hw1" is true and "hw2" false.
    /// </summary>
    private static bool IsHaloWars1(ModEntry mod) => mod.Game.Contains('1', StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A mod is the base game when its id is a base id or any flag equals "Base", ignoring case.
    /// </summary>
    private static bool IsBaseGame(ModEntry mod) =>
        IsBaseModId(mod.Id) || mod.Flags.Any(flag => flag.Equals("Base", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Async void handler; the gates run in order: no selection, a game already running, a pending
    /// update (which prompts instead of playing), then the library rules' refusal.
    /// </summary>
    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // Copied so an await below that changes _selectedMod does not change which mod is prepared
        // and launched.
        var mod = _selectedMod;
        if (mod == null)
        {
            return;
        }

        if (_isPlaying)
        {
            SetStatus("A game is already running.");
            return;
        }

        if (mod.HasUpdate)
        {
            await PromptModUpdateAsync(mod);
            return;
        }

        var refusal = LibraryRules.GetPlayRefusal(mod, IsBaseGame(mod));
        if (refusal != null)
        {
            await ShowFriendlyDialogAsync("Cannot play", refusal);
            return;
        }

        var isHaloWars1 = IsHaloWars1(mod);
        var platform = ResolvePlatformSelection(mod);
        // Only the first game captures a manifest state; for other mods it stays null and the
        // finally block passes that null along.
        ModInstallService.ManifestState? manifestState = null;
        try
        {
            if (isHaloWars1)
            {
                // Captured before PrepareHaloWars1Manifest rewrites the manifest, so the finally
                // block can put the previous one back.
                manifestState = _installService.CaptureManifestState(platform, mod.InstallPath);
                PrepareHaloWars1Manifest(mod, platform);
            }
            else if (IsBaseGame(mod))
            {
                _installService.RestoreHaloWars2Defaults();
            }
            else
            {
                _installService.ApplyHaloWars2Package(mod);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to prepare {ModId} for play", mod.Id);
            await ShowFriendlyDialogAsync("Cannot play", $"Haruspis could not prepare {mod.DisplayName}: {ex.Message}");
            return;
        }

        // The first game reads "Games:hw1" and every other mod reads "Games:hw2" for its Steam id,
        // store id and process names.
        var game = _configuration.GetSection(isHaloWars1 ? "Games:hw1" : "Games:hw2");
        var target = GameLauncher.BuildLaunchTarget(platform, game["SteamAppId"], game["StoreAppUserModelId"]);
        // Process name entries without a value are dropped by OfType<string>.
        var processNames = game.GetSection("ProcessNames").GetChildren().Select(c => c.Value).OfType<string>().ToList();

        // State is set before the launch is awaited, so the Discord status and the presence sync
        // already see a running game.
        _isPlaying = true;
        _activePlaySessionModId = mod.Id;
        _activePlaySessionStart = DateTimeOffset.Now;
        _navigationLocked = true;
        SetPlayButtonRunningState();
        _discordService.SetPlaying(mod, _activePlaySessionStart.Value);
        _ = SyncRealtimeModPresenceAsync();
        // Only online plays of mods whose id parses as a Guid are recorded; the task is not
        // awaited and RecordModPlayAsync logs its own failures.
        if (!IsOfflineMode && Guid.TryParse(mod.Id, out var modGuid))
        {
            _ = RecordModPlayAsync(modGuid);
        }

        try
        {
            // A null result from PlayAsync is treated as the game not having started.
            if (await _gameLauncher.PlayAsync(mod.Id, target, processNames) == null)
            {
                SetStatus($"{mod.DisplayName} did not start.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to launch {Target}", target);
            SetStatus($"Could not start {mod.DisplayName}: {ex.Message}");
        }
        finally
        {
            // Runs whether the launch returned, returned null or threw, so the manifest, the play
            // flags, the navigation lock and the Discord status are always reset together.
            _installService.RestoreManifestState(manifestState);
            _isPlaying = false;
            _activePlaySessionModId = null;
            _activePlaySessionStart = null;
            _navigationLocked = false;
            _discordService.ClearPlaying();
            // Reselecting also syncs the live players, now that this player has stopped.
            UpdateSelectedMod(_selectedMod);
        }
    }

    /// <summary>
    /// Points the first game's manifest at the mod. The base game runs with an empty manifest,
    /// or with the hidden mod once its player colours were edited.
    /// </summary>
    private void PrepareHaloWars1Manifest(ModEntry mod, string platform)
    {
        // A non-base first-game mod gets its own manifest; the base game instead runs with the
        // hidden mod or an empty manifest.
        if (!IsBaseGame(mod))
        {
            _installService.EnsureManifest(mod, platform);
            // EnsureManifest may move a store mod; the stored record follows it.
            var stored = _preferences.InstalledMods.FirstOrDefault(m => m.Id == mod.Id);
            if (stored != null && stored.InstallPath != mod.InstallPath)
            {
                stored.InstallPath = mod.InstallPath;
                SavePreferences();
            }

            return;
        }

        // Cloned so pointing InstallPath at the hidden mod does not alter the selected entry.
        var hidden = mod.Clone();
        hidden.InstallPath = _hiddenHw1ModPath ?? ModInstallService.HiddenHw1ModRoot;
        // The hidden mod is used only when its folder exists and it has a player colours file;
        // otherwise the manifest is cleared.
        if (Directory.Exists(hidden.InstallPath) && _playerColorService.HasPlayerColorsFile(hidden))
        {
            _installService.EnsureHiddenHw1Mod(platform);
        }
        else
        {
            _installService.ClearManifest(platform);
        }
    }

    /// <summary>
    /// Failures are only logged as warnings, so a failed record never stops or reports on the play.
    /// </summary>
    private async Task RecordModPlayAsync(Guid modId)
    {
        try
        {
            await _supabaseService.RecordModPlayAsync(modId);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not record the play of mod {ModId}", modId);
        }
    }

    /// <summary>
    /// Each control is looked up by name and skipped when GetControl finds none.
    /// </summary>
    private void SetPlayButtonRunningState()
    {
        var playButtonText = GetControl<TextBlock>("PlayButtonText");
        if (playButtonText != null)
        {
            playButtonText.Text = "RUNNING";
        }

        var playButton = GetControl<Button>("PlayButton");
        if (playButton != null)
        {
            playButton.Background = new SolidColorBrush(Colors.DimGray);
        }
    }

    private void PlatformSelectButton_Click(object sender, RoutedEventArgs e)
    {
        // A button with a flyout only opens it and never toggles; without one, the platform flips:
        // a preference containing "Store" becomes "Steam", anything else becomes "Microsoft
        // Store".
        if (sender is Button { Flyout: { } flyout } button)
        {
            if (!flyout.IsOpen)
            {
                flyout.ShowAt(button);
            }

            return;
        }

        var isStore = _preferences.HaloWars1Platform.Contains("Store", StringComparison.OrdinalIgnoreCase);
        SetHaloWars1Platform(isStore ? "Steam" : "Microsoft Store");
    }

    private void PlatformMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item)
        {
            // Any menu item not named PlatformStoreMenuItem selects Steam.
            SetHaloWars1Platform(item.Name == "PlatformStoreMenuItem" ? "Microsoft Store" : "Steam");
        }
    }

    private void SetHaloWars1Platform(string platform)
    {
        // The previous value is kept before overwriting, so ApplyHaloWars1PlatformPreference can
        // tell whether anything changed.
        var previous = _preferences.HaloWars1Platform;
        _preferences.HaloWars1Platform = platform;
        SavePreferences();
        ApplyHaloWars1PlatformPreference(previous);
    }

    /// <summary>
    /// Re-points every installed first-game mod at the preferred platform (EnsureManifest moves
    /// store mods into place), leaves the manifest empty until a play, and refreshes the library.
    /// </summary>
    private void ApplyHaloWars1PlatformPreference(string previous)
    {
        var platform = _preferences.HaloWars1Platform;
        // Recorded even when the early return below skips all the work.
        _appliedHaloWars1Platform = platform;
        // A blank platform, or the same one ignoring case, returns before any mod is moved or
        // preferences are saved.
        if (string.IsNullOrWhiteSpace(platform) || string.Equals(previous, platform, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // An exception stops the loop; mods handled before it keep their new platform and
            // saved metadata.
            foreach (var mod in _preferences.InstalledMods.Where(IsHaloWars1))
            {
                mod.Platform = platform;
                _installService.EnsureManifest(mod, platform);
                _metadataService.Save(mod);
            }

            // Cleared after the loop so no mod is active in the manifest until PlayButton_Click
            // prepares one.
            _installService.ClearManifest(platform);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to move Halo Wars 1 mods to {Platform}", platform);
            SetStatus($"Some mods could not be moved to {platform}.");
        }

        // Saved even after a failure, so the mods already moved are kept.
        SavePreferences();
        foreach (var entry in _menuItems.SelectMany(menu => menu.Mods).Where(IsHaloWars1))
        {
            entry.Platform = platform;
            // A sidebar entry takes the stored install path when the mod is in InstalledMods, and
            // keeps its own otherwise.
            entry.InstallPath = _preferences.InstalledMods.FirstOrDefault(m => m.Id == entry.Id)?.InstallPath ?? entry.InstallPath;
        }

        if (_selectedMod != null)
        {
            UpdateSelectedMod(_selectedMod);
        }
    }

    private async void UninstallSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMod != null)
        {
            await UninstallModAsync(_selectedMod);
        }
    }

    private Task ShowModVerificationDialogAsync(ModChecksumReport report) => ShowChecksumReportDialogAsync(report);

    private Task ShowManifestChecksumDialogAsync(string message) => ShowFriendlyDialogAsync("Verify mod files", message);

    /// <summary>
    /// Same gating pattern as play: no selection returns silently, a rules refusal is shown, and a
    /// cancelled choice (null) does nothing.
    /// </summary>
    private async void PackSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        var mod = _selectedMod;
        if (mod == null)
        {
            return;
        }

        var refusal = LibraryRules.GetPackRefusal(mod, IsBaseGame(mod));
        if (refusal != null)
        {
            await ShowFriendlyDialogAsync("Pack files", refusal);
            return;
        }

        var choice = await PromptForPackChoiceAsync();
        if (choice == null)
        {
            return;
        }

        var algorithm = choice.Value.Algorithm;
        SetStatus($"Packing {mod.DisplayName} ({algorithm})...");
        try
        {
            // RunCompact blocks until compact.exe exits, so it runs on a worker thread to keep the
            // UI responsive.
            var (exitCode, output) = await Task.Run(() => RunCompact(mod.InstallPath, algorithm));
            // Only exit code 0 counts as packed; any other code shows the tail of compact's
            // output.
            var packed = exitCode == 0;
            SetStatus(packed ? $"Packed {mod.DisplayName}" : $"Packing {mod.DisplayName} failed");
            await ShowFriendlyDialogAsync(
                packed ? "Packing complete" : "Packing failed",
                packed ? $"{mod.DisplayName} was packed with {algorithm}." : $"compact.exe ended with code {exitCode}.\n{output}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to pack {ModId}", mod.Id);
            SetStatus($"Packing {mod.DisplayName} failed");
            await ShowFriendlyDialogAsync("Packing failed", ex.Message);
        }
    }

    /// <summary>
    /// Compresses every file below folder with Windows' compact.exe and returns its exit code and
    /// the last lines it printed.
    /// </summary>
    private static (int ExitCode, string Output) RunCompact(string folder, string algorithm)
    {
        // UseShellExecute must be false for standard output to be redirected.
        var startInfo = new ProcessStartInfo("compact.exe")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // ArgumentList passes each switch as its own argument: /c compresses, /s recurses into
        // subfolders, /a includes hidden and system files, /i continues past errors and /exe: sets
        // the algorithm.
        foreach (var argument in new[] { "/c", "/s", "/a", "/i", "/exe:" + algorithm })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("compact.exe could not be started.");
        // Output is read to the end before waiting, so a full output pipe cannot stall the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The tail is the last three lines: output "a\nb\nc\nd\n" is trimmed, split into four
        // lines and gives "b\nc\nd".
        return (process.ExitCode, string.Join('\n', output.Trim().Split('\n').TakeLast(3)));
    }

    /// <summary>
    /// Fills the activity list with the workshop mod's listed feed entries, newest first. Base
    /// games, local mods and offline mode have none, and a load for a mod no longer selected is
    /// dropped.
    /// </summary>
    private async Task LoadPatchNotesAsync(ModEntry mod, ListView list)
    {
        // Only mods whose id parses as a Guid have a feed; the list is left untouched otherwise.
        if (IsOfflineMode || IsBaseGame(mod) || !Guid.TryParse(mod.Id, out var modId))
        {
            return;
        }

        try
        {
            var entries = await _supabaseService.GetModFeedEntriesAsync(modId, includeUnlisted: false);
            // Checked after the await, so a slow load for a mod the user moved away from does not
            // overwrite the new mod's list.
            if (_selectedMod?.Id != mod.Id)
            {
                return;
            }

            var items = LibraryRules.MapPatchNotes(entries, mod.IconPath);
            list.ItemsSource = items;
            var activityArea = GetControl<Border>("ActivityArea");
            if (activityArea != null)
            {
                // The activity area is collapsed when the mod has no listed entries.
                activityArea.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // On failure the list keeps whatever it showed before.
            Logger.Warning(ex, "Could not load patch notes for {ModId}", mod.Id);
        }
    }

    private UIElement BuildPatchNotesContent(ActivityEntry entry)
    {
        var panel = new StackPanel { Spacing = 12 };
        // Header image URLs are typed by creators, so one that is not absolute is left out.
        if (Uri.TryCreate(entry.ImagePath, UriKind.Absolute, out var imageUri))
        {
            panel.Children.Add(new Image
            {
                Source = new BitmapImage(imageUri),
                MaxHeight = 240,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }

        panel.Children.Add(new TextBlock { Text = entry.Title, FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // "D" is the long date pattern of the current culture.
        var dateLine = entry.Date.ToString("D");
        // The tag, when present, is appended to the date after a middle dot.
        panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(entry.Tag) ? dateLine : $"{dateLine} · {entry.Tag}", Opacity = 0.7 });
        if (!string.IsNullOrWhiteSpace(entry.Summary))
        {
            panel.Children.Add(new TextBlock { Text = entry.Summary, TextWrapping = TextWrapping.Wrap, FontStyle = Windows.UI.Text.FontStyle.Italic });
        }

        panel.Children.Add(new MarkdownTextBlock { Text = entry.Markdown });
        // The scroll viewer lets long notes scroll inside the dialog.
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Flags installed mods whose workshop release differs from the installed version, then
    /// updates the sidebar badges and the update bar.
    /// </summary>
    private void SyncInstalledVersionsAndUpdates()
    {
        // Preferences are saved only when SyncUpdateFlags reports a change.
        if (LibraryRules.SyncUpdateFlags(_preferences.InstalledMods, _workshopCoordinator.WorkshopMods))
        {
            SavePreferences();
        }

        foreach (var menu in _menuItems)
        {
            foreach (var entry in menu.Mods)
            {
                // Sidebar entries with no stored record keep their current update flag and
                // version.
                var stored = _preferences.InstalledMods.FirstOrDefault(m => m.Id == entry.Id);
                if (stored != null)
                {
                    entry.HasUpdate = stored.HasUpdate;
                    entry.InstalledVersion = stored.InstalledVersion;
                }
            }

            menu.HasUpdate = menu.Mods.Any(m => m.HasUpdate);
        }

        RenderMenu();
        // The bar is given the total number of sidebar mods with an update, across all games.
        ToggleUpdateInfoBar(_menuItems.Sum(game => game.Mods.Count(m => m.HasUpdate)));
    }

    /// <summary>
    /// Downloads the mod's latest release and installs it over the old folder, with progress in
    /// the library's update line; the navigation stays locked meanwhile.
    /// </summary>
    private async Task PerformUpdateAsync(ModEntry mod)
    {
        if (IsOfflineMode)
        {
            await ShowFriendlyDialogAsync("Update unavailable", "Mods cannot be updated in offline mode.");
            return;
        }

        // The stored record falls back to the passed mod, and the workshop copy is preferred as
        // the update source; cloning keeps both untouched until PersistInstalledMod.
        var stored = _preferences.InstalledMods.FirstOrDefault(m => m.Id == mod.Id) ?? mod;
        var latest = _workshopCoordinator.WorkshopMods.FirstOrDefault(m => m.Id == mod.Id);
        var update = (latest ?? stored).Clone();
        // A platform set on the stored record wins over the one from the workshop copy.
        update.Platform = string.IsNullOrWhiteSpace(stored.Platform) ? update.Platform : stored.Platform;
        if (string.IsNullOrWhiteSpace(update.DownloadUrl))
        {
            await ShowFriendlyDialogAsync("Update unavailable", $"No download is available for {mod.DisplayName}.");
            return;
        }

        var status = GetControl<FrameworkElement>("LibraryUpdateStatus");
        var statusText = GetControl<TextBlock>("LibraryUpdateStatusText");
        var progressBar = GetControl<ProgressBar>("LibraryUpdateProgress");
        var ring = GetControl<ProgressRing>("LibraryUpdateRing");
        if (status != null) status.Visibility = Visibility.Visible;
        if (ring != null) ring.IsActive = true;
        // Progress<T> created here posts to the UI thread; below 80 percent the line says
        // Downloading, from 80 on Installing, e.g. 42.6 shows "Downloading … 43%".
        var progress = new Progress<double>(percent =>
        {
            if (progressBar != null) progressBar.Value = percent;
            if (statusText != null) statusText.Text = $"{(percent < 80 ? "Downloading" : "Installing")} {update.DisplayName}... {percent:0}%";
        });

        _navigationLocked = true;
        try
        {
            // The download cannot be cancelled; the install path it returns replaces the clone's
            // path.
            update.InstallPath = await new ModDownloadService(_httpClient).DownloadAndInstallAsync(
                _installService, update, _preferences.ModsPath, _preferences.HaloWars1Platform, progress, CancellationToken.None);
            update.InstalledVersion = update.Version;
            update.HasUpdate = false;
            // The stored record is cleared as well, since it may be a different object from the
            // clone.
            stored.HasUpdate = false;
            PersistInstalledMod(update);
            if (_workshopCoordinator.WorkshopMods.FirstOrDefault(m => m.Id == mod.Id) is { } card)
            {
                card.HasUpdate = false;
                card.SetInstalled(true);
            }

            // Removing and re-adding rebuilds the sidebar entry from the updated clone.
            RemoveModFromMenu(update.Id);
            AddInstalledModToMenu(update);
            // The menu's rebuild already moved a selection of this mod to its new entry; only the
            // panel is refreshed, so an update from a workshop card leaves the selection alone.
            if (_selectedMod?.Id == update.Id)
            {
                UpdateSelectedMod(_selectedMod);
            }

            ToggleUpdateInfoBar(_menuItems.Sum(game => game.Mods.Count(m => m.HasUpdate)));
            SetStatus($"Updated {update.DisplayName} to {update.Version}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to update {ModId}", mod.Id);
            await ShowDownloadErrorDialogAsync(ex.Message);
        }
        finally
        {
            // Restored from _isPlaying rather than set to false, so an update finishing during a
            // running game keeps navigation locked.
            _navigationLocked = _isPlaying;
            if (status != null) status.Visibility = Visibility.Collapsed;
            if (ring != null) ring.IsActive = false;
        }
    }

    /// <summary>
    /// Up and down (arrow keys, d-pad, left stick) move the library selection past section
    /// headers; the gamepad A button and Enter play the selected mod.
    /// </summary>
    private bool HandleGamepadNavigation(VirtualKey key)
    {
        // Returns true when the key was handled, false to let it pass on.
        switch (key)
        {
            case VirtualKey.Up:
            case VirtualKey.GamepadDPadUp:
            case VirtualKey.GamepadLeftThumbstickUp:
                return MoveLibrarySelection(-1);
            case VirtualKey.Down:
            case VirtualKey.GamepadDPadDown:
            case VirtualKey.GamepadLeftThumbstickDown:
                return MoveLibrarySelection(1);
            case VirtualKey.GamepadA:
            case VirtualKey.Enter:
                if (_selectedMod == null)
                {
                    return false;
                }

                // PlayButton_Click is async void, so true is returned once the play starts, not
                // when the game ends.
                PlayButton_Click(this, new RoutedEventArgs());
                return true;
            default:
                return false;
        }
    }

    private bool MoveLibrarySelection(int step)
    {
        var modsList = GetControl<ListView>("ModsList");
        if (modsList == null || modsList.Items.Count == 0)
        {
            return false;
        }

        // With no selection, moving down starts at -1 and lands on the first item, moving up
        // starts at Count and lands on the last: with 5 items and step -1, i starts at 4.
        var index = modsList.SelectedIndex >= 0 ? modsList.SelectedIndex : step > 0 ? -1 : modsList.Items.Count;
        // Items that are not ModEntry (section headers) are skipped; if none follows, the
        // selection stays as it was.
        for (var i = index + step; i >= 0 && i < modsList.Items.Count; i += step)
        {
            if (modsList.Items[i] is ModEntry mod)
            {
                modsList.SelectedItem = mod;
                modsList.ScrollIntoView(mod);
                UpdateSelectedMod(mod);
                break;
            }
        }

        // Returns true even at the list's end, so the key is consumed once the list has items.
        return true;
    }
}
