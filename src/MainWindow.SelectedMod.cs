/*
 * Drives the library detail pane for whichever mod is selected, plus the app-update banner and the
 * player-color overlay. UpdateSelectedMod is the hub: it resets realtime presence state, saves the
 * choice to _preferences, and fills the title, banner, playtime, version and platform controls, or
 * placeholder text when given null. Controls are looked up by name through GetControl, and a
 * missing control is skipped rather than treated as an error. The backdrop loads in two steps:
 * ApplyLibraryBackdrop hides the image and overlay, sets a new source and subscribes
 * LibraryBackdropImage_ImageOpened, which fades both in and then unsubscribes. For base-game mods
 * where IsHaloWars1 holds, player-color editing works on a clone that points at a hidden mod
 * folder.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Haruspis.Models;
using Haruspis.Platform;
using Haruspis.Services;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using System.Linq;
using Velopack;

namespace Haruspis;

public sealed partial class MainWindow
{
    /// <summary>
    /// A negative percent means progress is unknown and switches the bar to indeterminate at value
    /// 0; other values are clamped, so 150 shows as 100. If any of the four controls is missing,
    /// nothing is shown at all.
    /// </summary>
    private void ShowAppUpdateStatus(string message, int percent)
    {
        var statusBorder = GetControl<Border>("AppUpdateStatus");
        var statusText = GetControl<TextBlock>("AppUpdateSubtitle");
        var statusBar = GetControl<ProgressBar>("AppUpdateProgress");
        var statusRing = GetControl<ProgressRing>("AppUpdateRing");
        if (statusBorder == null || statusText == null || statusBar == null || statusRing == null)
        {
            return;
        }

        statusBorder.Visibility = Visibility.Visible;
        statusText.Text = message;
        statusBar.IsIndeterminate = percent < 0;
        statusBar.Value = percent < 0 ? 0 : Math.Clamp(percent, 0, 100);
        statusRing.IsActive = true;
    }

    /// <summary>
    /// Each control is reset on its own, so a partial set is still cleared. The bar is left
    /// determinate at 0 so the next ShowAppUpdateStatus starts clean.
    /// </summary>
    private void HideAppUpdateStatus()
    {
        var statusBorder = GetControl<Border>("AppUpdateStatus");
        var statusText = GetControl<TextBlock>("AppUpdateSubtitle");
        var statusBar = GetControl<ProgressBar>("AppUpdateProgress");
        var statusRing = GetControl<ProgressRing>("AppUpdateRing");

        if (statusBorder != null)
        {
            statusBorder.Visibility = Visibility.Collapsed;
        }

        if (statusText != null)
        {
            statusText.Text = string.Empty;
        }

        if (statusBar != null)
        {
            statusBar.Value = 0;
            statusBar.IsIndeterminate = false;
        }

        if (statusRing != null)
        {
            statusRing.IsActive = false;
        }
    }

    private void ToggleUpdateInfoBar(int updateCount)
    {
        var updateInfoBar = GetControl<InfoBar>("UpdateInfoBar");
        if (updateInfoBar == null)
        {
            return;
        }

        // The preference is checked before the count, so turning notifications off closes an
        // already open bar even when updates exist.
        if (!_preferences.NotifyOnUpdate)
        {
            updateInfoBar.IsOpen = false;
            return;
        }

        if (updateCount > 0)
        {
            // A count of 1 uses the singular text, 3 gives "3 mods have updates available.", and
            // zero or a negative count falls through to close the bar.
            updateInfoBar.Message = updateCount == 1
                ? "1 mod has an update available."
                : $"{updateCount} mods have updates available.";
            updateInfoBar.IsOpen = true;
            return;
        }

        updateInfoBar.IsOpen = false;
    }

    /// <summary>
    /// Both methods only forward to _updatesController, which owns the app-update logic.
    /// </summary>
    private async Task CheckForAppUpdatesAsync()
    {
        await _updatesController.CheckForAppUpdatesAsync();
    }

    private void RequestAppUpdateCheck()
    {
        _updatesController.RequestAppUpdateCheck();
    }

    /// <summary>
    /// Reconciles mods recorded by _metadataService with _preferences.InstalledMods. Unknown mods
    /// are marked installed and appended, and known ones are merged through MergeInstalledMod.
    /// Preferences are saved once, only if something changed, and versions and updates are
    /// recomputed afterwards either way.
    /// </summary>
    private void SyncInstalledFromMetadata()
    {
        var metadataMods = _metadataService.LoadInstalledMods();
        var changed = false;

        foreach (var mod in metadataMods)
        {
            var match = FindInstalledModMatch(mod);
            if (match == null)
            {
                mod.IsInstalled = true;
                _preferences.InstalledMods.Add(mod);
                changed = true;
                continue;
            }

            if (MergeInstalledMod(match, mod))
            {
                changed = true;
            }
        }

        if (changed)
        {
            SavePreferences();
        }

        SyncInstalledVersionsAndUpdates();
    }

    private void UpdateSelectedMod(ModEntry? mod)
    {
        _selectedMod = mod;
        // Presence count and players are cleared before the sync starts, so the previous mod's
        // data never shows against the new selection. The normalized id records which mod an
        // incoming count belongs to.
        _selectedModRealtimePlayerCount = null;
        _selectedModRealtimeCountModId = NormalizeRealtimeModId(mod?.Id);
        _selectedModRealtimePlayers = Array.Empty<ModPresencePlayerInfo>();
        // Not awaited, so the pane keeps filling while presence sync runs.
        SyncRealtimeModPresenceAsync();
        ApplyLibraryBackdrop(mod);
        ConfigureLookingToPlayCombos();
        UpdateLookingToPlayButtonState();
        var playArea = GetControl<Grid>("PlayArea");
        var activityArea = GetControl<Border>("ActivityArea");
        var playButtonText = GetControl<TextBlock>("PlayButtonText");
        var activityList = GetControl<ListView>("ActivityList");
        var bannerImage = GetControl<Image>("BannerImage");
        var flagChips = GetControl<ItemsControl>("FlagChips");
        var platformChip = GetControl<Border>("PlatformChip");
        var selectedModTitleText = GetControl<TextBlock>("SelectedModTitle");
        var selectedModCreatorText = GetControl<TextBlock>("SelectedModCreator");
        var selectedModDescriptionText = GetControl<TextBlock>("SelectedModDescription");
        var playtimeText = GetControl<TextBlock>("PlaytimeText");
        var lastPlayedText = GetControl<TextBlock>("LastPlayedText");
        var playButton = GetControl<Button>("PlayButton");
        var platformSelectButton = GetControl<Button>("PlatformSelectButton");
        var platformSelectButtonText = GetControl<TextBlock>("PlatformSelectButtonText");
        var platformSteamMenuItem = GetControl<MenuFlyoutItem>("PlatformSteamMenuItem");
        var platformStoreMenuItem = GetControl<MenuFlyoutItem>("PlatformStoreMenuItem");
        var versionChipText = GetControl<TextBlock>("VersionChipText");

        // The activity area is always collapsed here, and the play area shows only when a mod is
        // selected. Neither changes unless both controls exist.
        if (playArea != null && activityArea != null)
        {
            playArea.Visibility = mod == null ? Visibility.Collapsed : Visibility.Visible;
            activityArea.Visibility = Visibility.Collapsed;
        }

        // The null path resets every field to placeholders and returns early. LastSelectedModId is
        // left untouched, so a later TryRestoreSelectedMod can still restore it.
        if (mod == null)
        {
            if (selectedModTitleText != null) selectedModTitleText.Text = "Select a mod";
            if (selectedModCreatorText != null)
            {
                selectedModCreatorText.Text = string.Empty;
                selectedModCreatorText.Visibility = Visibility.Collapsed;
            }
            if (selectedModDescriptionText != null) selectedModDescriptionText.Text = "Choose a Halo Wars game or mod to see details.";
            if (playtimeText != null) playtimeText.Text = "0h 0m";
            if (lastPlayedText != null) lastPlayedText.Text = "Never";
            if (versionChipText != null) versionChipText.Text = string.Empty;
            if (flagChips != null)
            {
                flagChips.ItemsSource = Array.Empty<string>();
                flagChips.Visibility = Visibility.Collapsed;
            }
            if (bannerImage != null)
            {
                bannerImage.Source = new BitmapImage(new Uri("https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg"));
            }
            if (playButtonText != null) playButtonText.Text = "PLAY";
            if (platformChip != null) platformChip.Visibility = Visibility.Collapsed;
            if (platformSelectButton != null) platformSelectButton.Visibility = Visibility.Collapsed;
            if (activityList != null) activityList.ItemsSource = Array.Empty<ActivityEntry>();
            UpdatePlayerColorAvailability(null);
            LibraryView?.UpdatePlayButtonGlow(null);
            return;
        }

        // Preferences are written only when the id differs, ignoring case, so reselecting the same
        // mod causes no save.
        if (!string.Equals(_preferences.LastSelectedModId, mod.Id, StringComparison.OrdinalIgnoreCase))
        {
            _preferences.LastSelectedModId = mod.Id;
            SavePreferences();
        }

        if (selectedModTitleText != null) selectedModTitleText.Text = mod.DisplayName;
        if (selectedModCreatorText != null)
        {
            selectedModCreatorText.Text = mod.CreatorDisplay;
            selectedModCreatorText.Visibility = string.IsNullOrWhiteSpace(mod.CreatorDisplay)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        // A blank description falls back to a sentence built from Name and Game.
        if (selectedModDescriptionText != null) selectedModDescriptionText.Text = string.IsNullOrWhiteSpace(mod.Description) ? mod.Name + " for " + mod.Game + "." : mod.Description;
        if (flagChips != null)
        {
            flagChips.ItemsSource = Array.Empty<string>();
            flagChips.Visibility = Visibility.Collapsed;
        }
        if (playButtonText != null) playButtonText.Text = mod.HasUpdate ? "UPDATE" : "PLAY";

        // While a game is running, only the mod owning the session keeps an enabled button, and
        // every other selection gets a disabled one. The owning mod also returns to the running
        // button state and re-reports presence with the original start time.
        var isActiveSession = _isPlaying && _activePlaySessionModId == mod.Id;
        if (playButton != null)
        {
            playButton.IsEnabled = !_isPlaying || isActiveSession;
            playButton.Background = new SolidColorBrush(mod.HasUpdate ? Colors.DodgerBlue : Colors.ForestGreen);
            playButton.Foreground = new SolidColorBrush(Colors.White);
        }
        LibraryView?.UpdatePlayButtonGlow(mod);

        if (isActiveSession)
        {
            SetPlayButtonRunningState();
            if (_activePlaySessionStart.HasValue)
            {
                _discordService.SetPlaying(mod, _activePlaySessionStart.Value);
            }
        }

        // The platform chip is always collapsed for a selected mod; the platform is shown through
        // the selector button instead.
        var platform = ResolvePlatformSelection(mod);
        if (platformChip != null)
        {
            platformChip.Visibility = Visibility.Collapsed;
        }

        UpdatePlatformSelector(mod, platform, platformSelectButton, platformSelectButtonText, platformSteamMenuItem, platformStoreMenuItem);

        if (bannerImage != null)
        {
            var bannerUri = string.IsNullOrWhiteSpace(mod.BannerUrl)
                ? "https://www.toledoblade.com/image/2009/03/07/600x_q90_a4-3_cTCjpg/Halo-Wars-comes-up-short-in-popular-series.jpg"
                : mod.BannerUrl;
            bannerImage.Source = new BitmapImage(new Uri(bannerUri));
        }

        var playtime = _playtimeService.GetPlaytime(mod.Id);
        // Hours are truncated total hours and minutes are the leftover component. For example, 125
        // minutes shows "2h 5m" and 26 hours shows "26h 0m", because TotalHours is not capped at
        // 24.
        if (playtimeText != null) playtimeText.Text = $"{(int)playtime.TotalPlaytime.TotalHours}h {playtime.TotalPlaytime.Minutes}m";
        // The "g" format gives the current culture's short date and time, and a null LastPlayed
        // shows "Never".
        if (lastPlayedText != null) lastPlayedText.Text = playtime.LastPlayed?.ToString("g") ?? "Never";
        if (versionChipText != null)
        {
            versionChipText.Text = ResolveInstalledVersion(mod);
        }

        UpdatePlayerColorAvailability(mod);

        if (activityList != null)
        {
            // The list is emptied before patch notes load without an await, so the previous mod's
            // notes don't linger while loading.
            activityList.ItemsSource = Array.Empty<ActivityEntry>();
            LoadPatchNotesAsync(mod, activityList);
        }
    }

    /// <summary>
    /// Shows a faint banner behind the app only in the "library" section with a mod selected.
    /// Otherwise the default background brush is restored and the image and overlay stay hidden.
    /// </summary>
    private void ApplyLibraryBackdrop(ModEntry? mod)
    {
        var root = AppRootGrid;
        if (root == null)
        {
            return;
        }

        if (LibraryBackdropImage != null)
        {
            LibraryBackdropImage.Opacity = 0;
            LibraryBackdropImage.Visibility = Visibility.Collapsed;
            // The handler is detached before any reattach. Without this, switching mods before the
            // previous image opened would stack subscriptions and fade several times.
            LibraryBackdropImage.ImageOpened -= LibraryBackdropImage_ImageOpened;
        }

        if (LibraryBackdropOverlay != null)
        {
            LibraryBackdropOverlay.Opacity = 0;
            LibraryBackdropOverlay.Visibility = Visibility.Collapsed;
        }

        if (mod == null || _activeSection != "library")
        {
            if (_defaultAppBackgroundBrush is not null)
            {
                root.Background = _defaultAppBackgroundBrush;
            }
            return;
        }

        if (_defaultAppBackgroundBrush is not null)
        {
            root.Background = _defaultAppBackgroundBrush;
        }

        if (LibraryBackdropImage != null)
        {
            var backdropUri = string.IsNullOrWhiteSpace(mod.BannerUrl)
                ? "ms-appx:///Assets/spartan_01_d.png"
                : mod.BannerUrl;
            // _pendingBackdropUri records the most recently requested backdrop.
            _pendingBackdropUri = backdropUri;
            // Decoding at a width of 1600 pixels keeps a large banner from being decoded at full
            // size for a mostly transparent background.
            var source = new BitmapImage(new Uri(backdropUri))
            {
                DecodePixelWidth = 1600
            };
            LibraryBackdropImage.Source = source;
            // Subscribed after the source is set; the fade happens only once the image has
            // actually loaded.
            LibraryBackdropImage.ImageOpened += LibraryBackdropImage_ImageOpened;
        }
    }

    /// <summary>
    /// Opacity is set to 0 and the element made visible before the storyboard starts, so it never
    /// flashes at its old opacity. It then eases out to targetOpacity over 400 ms.
    /// </summary>
    private static void FadeInElement(UIElement element, double targetOpacity)
    {
        element.Opacity = 0;
        element.Visibility = Visibility.Visible;

        var storyboard = new Storyboard();
        var animation = new DoubleAnimation
        {
            From = 0,
            To = targetOpacity,
            Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    private void LibraryBackdropImage_ImageOpened(object sender, RoutedEventArgs e)
    {
        if (LibraryBackdropImage != null)
        {
            // The image ends at 0.12 opacity and the overlay at 0.7.
            FadeInElement(LibraryBackdropImage, 0.12);
        }

        if (LibraryBackdropOverlay != null)
        {
            FadeInElement(LibraryBackdropOverlay, 0.7);
        }

        // Unsubscribing here means each ApplyLibraryBackdrop call fades in at most once.
        if (sender is Image image)
        {
            image.ImageOpened -= LibraryBackdropImage_ImageOpened;
        }
    }

    /// <summary>
    /// Returns true if a mod is already selected, or if the saved id matches a mod in _menuItems.
    /// The match is case-insensitive and takes the first hit across all games.
    /// </summary>
    private bool TryRestoreSelectedMod()
    {
        if (_selectedMod != null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_preferences.LastSelectedModId))
        {
            return false;
        }

        var match = _menuItems.SelectMany(game => game.Mods).FirstOrDefault(entry =>
            entry.Id.Equals(_preferences.LastSelectedModId, StringComparison.OrdinalIgnoreCase));
        if (match == null)
        {
            // A stale id is cleared and saved, so the failed lookup isn't repeated on later calls.
            _preferences.LastSelectedModId = string.Empty;
            SavePreferences();
            return false;
        }

        // The pane is updated first, then the list is made to show the same mod as selected.
        UpdateSelectedMod(match);
        var modsList = GetControl<ListView>("ModsList");
        if (modsList != null)
        {
            modsList.SelectedItem = match;
        }

        return true;
    }

    private void ClearLibrarySelection()
    {
        UpdateSelectedMod(null);
        var modsList = GetControl<ListView>("ModsList");
        if (modsList != null)
        {
            modsList.SelectedItem = null;
        }
    }

    /// <summary>
    /// Picks the first mod across all games whose id passes IsBaseModId, and falls back to clearing
    /// the selection if none does.
    /// </summary>
    private void SelectLibraryBaseMod()
    {
        var baseMod = _menuItems
            .SelectMany(game => game.Mods)
            .FirstOrDefault(mod => IsBaseModId(mod.Id));
        if (baseMod == null)
        {
            ClearLibrarySelection();
            return;
        }

        UpdateSelectedMod(baseMod);
        var modsList = GetControl<ListView>("ModsList");
        if (modsList != null)
        {
            modsList.SelectedItem = baseMod;
        }
    }

    /// <summary>
    /// Order of resolution: non-IsHaloWars1 mods use their own Platform as is. The base game uses
    /// its own platform, else the preference. Installed mods with a platform keep it. Otherwise a
    /// non-blank preference wins. Example: an uninstalled mod with Platform "Steam" and preference
    /// "Store" resolves to "Store".
    /// </summary>
    private string ResolvePlatformSelection(ModEntry mod)
    {
        if (!IsHaloWars1(mod))
        {
            return mod.Platform;
        }

        if (IsBaseGame(mod))
        {
            return string.IsNullOrWhiteSpace(mod.Platform) ? _preferences.HaloWars1Platform : mod.Platform;
        }

        if (mod.IsInstalled && !string.IsNullOrWhiteSpace(mod.Platform))
        {
            return mod.Platform;
        }

        if (!string.IsNullOrWhiteSpace(_preferences.HaloWars1Platform))
        {
            return _preferences.HaloWars1Platform;
        }

        // This line is reached only when the preference is blank, so it returns mod.Platform if
        // set and otherwise the blank preference.
        return string.IsNullOrWhiteSpace(mod.Platform)
            ? _preferences.HaloWars1Platform
            : mod.Platform;
    }

    /// <summary>
    /// Marks the item with a check icon when platform contains match as a substring, ignoring case.
    /// A null platform becomes empty, so no item gets checked.
    /// </summary>
    private static void ApplyPlatformMenuState(MenuFlyoutItem? item, string? platform, string match)
    {
        if (item == null)
        {
            return;
        }

        platform ??= string.Empty;
        var isSelected = platform.Contains(match, StringComparison.OrdinalIgnoreCase);
        item.Icon = isSelected ? new SymbolIcon(Symbol.Accept) : null;
    }

    private static void UpdatePlatformSelector(
        ModEntry mod,
        string platform,
        Button? platformSelectButton,
        TextBlock? platformSelectButtonText,
        MenuFlyoutItem? platformSteamMenuItem,
        MenuFlyoutItem? platformStoreMenuItem)
    {
        // The selector is shown and enabled only for IsHaloWars1 mods. For other mods it is
        // hidden, and the text and menu items keep their previous state.
        var showPlatformSelector = IsHaloWars1(mod);
        if (platformSelectButton != null)
        {
            platformSelectButton.Visibility = showPlatformSelector ? Visibility.Visible : Visibility.Collapsed;
            platformSelectButton.IsEnabled = showPlatformSelector;
        }

        if (!showPlatformSelector)
        {
            return;
        }

        // A blank platform shows "Choose platform", and neither menu item gets a check.
        var displayText = string.IsNullOrWhiteSpace(platform) ? "Choose platform" : platform;
        if (platformSelectButtonText != null)
        {
            platformSelectButtonText.Text = displayText;
        }

        ApplyPlatformMenuState(platformSteamMenuItem, platform, "Steam");
        ApplyPlatformMenuState(platformStoreMenuItem, platform, "Store");
    }
    private void SkinTeaserButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedMod == null)
        {
            return;
        }

        // Mods that aren't IsHaloWars1 get a status message instead of the overlay.
        if (!IsHaloWars1(_selectedMod))
        {
            SetStatus("Player color editing is only available for Halo Wars 1 mods.");
            return;
        }

        var targetMod = ResolvePlayerColorTargetMod(_selectedMod);
        ShowPlayerColorOverlay(targetMod);
    }

    /// <summary>
    /// Mods other than the HW1 base game are returned unchanged. For the base game, _installService
    /// ensures a hidden mod for the resolved platform, and the path and platform are kept in
    /// _hiddenHw1ModPath and _hiddenHw1ModPlatform. A clone carries the changes so the selected
    /// entry's InstallPath stays unchanged, and a null path keeps the clone's original one.
    /// </summary>
    private ModEntry ResolvePlayerColorTargetMod(ModEntry selected)
    {
        var hasDirectColorFile = _playerColorService.HasPlayerColorsFile(selected);

        if (IsHaloWars1(selected) && IsBaseGame(selected))
        {
            var platform = ResolvePlatformSelection(selected);
            _hiddenHw1ModPlatform = platform;
            _hiddenHw1ModPath = _installService.EnsureHiddenHw1Mod(platform);
            var clone = selected.Clone();
            clone.InstallPath = _hiddenHw1ModPath ?? clone.InstallPath;
            clone.Platform = platform;
            return clone;
        }

        return selected;
    }

    private void ShowPlayerColorOverlay(ModEntry mod)
    {
        var overlay = GetControl<Grid>("PlayerColorOverlay");
        var homeView = GetControl<FrameworkElement>("HomeView");
        var libraryView = GetControl<FrameworkElement>("LibraryView");
        var workshopView = GetControl<FrameworkElement>("WorkshopView");
        var settingsView = GetControl<FrameworkElement>("SettingsView");
        var setupView = GetControl<FrameworkElement>("SetupView");
        var creatorView = GetControl<FrameworkElement>("CreatorView");
        var moderationView = GetControl<FrameworkElement>("ModerationView");
        // The overlay, page and six main views are required; the moderation view is optional and
        // also made non-interactive when present.
        if (overlay == null || _playerColorPage == null ||
            homeView == null || libraryView == null || workshopView == null || settingsView == null ||
            setupView == null || creatorView == null)
        {
            return;
        }

        // The current section is recorded before the views are hidden, so closing the overlay can
        // return to it.
        _playerColorReturnSection = _activeSection;
        homeView.Visibility = Visibility.Collapsed;
        libraryView.Visibility = Visibility.Collapsed;
        workshopView.Visibility = Visibility.Collapsed;
        settingsView.Visibility = Visibility.Collapsed;
        setupView.Visibility = Visibility.Collapsed;
        creatorView.Visibility = Visibility.Collapsed;
        if (moderationView != null)
        {
            moderationView.Visibility = Visibility.Collapsed;
            moderationView.IsHitTestVisible = false;
        }

        overlay.Visibility = Visibility.Visible;
        // Context is set after the overlay is visible, and _playerColorPageVisible is flagged
        // last.
        _playerColorPage.SetContext(mod, _playerColorService);
        _playerColorPageVisible = true;
    }

    private void PlayerColorPage_CloseRequested(object? sender, EventArgs e)
    {
        // Passes true to HidePlayerColorPage when the page itself asks to close.
        HidePlayerColorPage(true);
    }
}
