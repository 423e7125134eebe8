/*
 * Hosts the launcher's main window: the constructor loads configuration and stored preferences,
 * builds the services, hosts the setup page and starts each section part, and the first activation
 * runs a start sequence that merges duplicate installed records, builds the library sidebar,
 * restores the selection and opens the preferred start section. Installed mods are stored in
 * `_preferences.InstalledMods`, while the sidebar shows per-game clones of them in `_menuItems`,
 * redrawn through `RenderMenu`, which re-matches the selection by id. Navigation shows one section
 * view at a time through `ShowSection`, guarded by a navigation lock and per-section availability
 * checks. Every path that saves preferences ends in `ApplyPreferences`, which rebuilds the menu
 * and the selection. The Discover grid stays hidden behind a spinner until its preview images have
 * opened or failed, and then plays a staggered entrance animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Infrastructure;
using Haruspis.UI.Infrastructure.Paths;
using Haruspis.UI.Infrastructure.System;
using Haruspis.UI.Shell.Controllers;
using Haruspis.ViewModels;
using Haruspis.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Serilog;
using Windows.Foundation;

namespace Haruspis;

public sealed partial class MainWindow
{
    private static readonly ILogger Logger = Log.ForContext<MainWindow>();

    /// <summary>
    /// Supplied by the caller; `IsOfflineMode` reads it, and the update controller reads it through
    /// a callback, so offline mode holds for the window's lifetime.
    /// </summary>
    private readonly RuntimeOptions _runtimeOptions;
    private readonly IConfiguration _configuration;
    private readonly PreferencesService _preferencesService = new();
    /// <summary>
    /// Not readonly: `ApplyPreferences` swaps in a whole new object, so any reference kept to the
    /// old one stops seeing later changes.
    /// </summary>
    private Preferences _preferences;
    private readonly PlaytimeService _playtimeService = new();
    private readonly ModMetadataService _metadataService = new();
    private readonly ModInstallService _installService = new();
    private readonly PlayerColorService _playerColorService = new();
    private readonly ManifestChecksumService _manifestChecksumService = new();
    private readonly LocalModScanner _localModScanner;
    private readonly SupabaseOptions _supabaseOptions;
    private readonly ISupabaseService _supabaseService;
    private readonly SupabaseMappingService _supabaseMappingService;
    private readonly WorkshopViewModel _workshopViewModel = new();
    /// <summary>
    /// Shares `_workshopViewModel` with the Workshop section, and its `WorkshopMods` list is the
    /// source of each game's base entry and of the cards reset on uninstall.
    /// </summary>
    private readonly WorkshopCoordinator _workshopCoordinator;
    /// <summary>
    /// Disposed in `MainWindow_Closed`.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly MainWindowViewModel _viewModel = new();
    private readonly AppUpdatesController _updatesController;
    private readonly SetupPage _setupPage;
    /// <summary>
    /// Created on the first visit to the settings section and then reused.
    /// </summary>
    private SettingsPage? _settingsPage;
    /// <summary>
    /// Non-null only while a Preferences window is open, which keeps that window to a single
    /// instance.
    /// </summary>
    private PreferencesWindow? _preferencesWindow;
    /// <summary>
    /// One entry per enabled game, in first-then-second order; each holds clones of installed
    /// records, so editing them leaves the stored preferences alone.
    /// </summary>
    private readonly List<GameMenuItem> _menuItems = new();
    /// <summary>
    /// Points at an entry inside the rendered list; `RenderMenu` moves it to the rebuilt copy with
    /// the same id.
    /// </summary>
    private ModEntry? _selectedMod;
    /// <summary>
    /// Lower-case section tag last shown; `SetNavigationSelection` uses it to put the highlight
    /// back when a navigation is refused.
    /// </summary>
    private string _activeSection = "home";
    /// <summary>
    /// While set, user-initiated navigation is refused unless `_suppressNavigationLock` is also
    /// set; `ShowSetupTab` clears it.
    /// </summary>
    private bool _navigationLocked;
    /// <summary>
    /// Raised by `SetNavigationSelection` only around its own `SelectedItem` assignment, so a lock
    /// check made during that assignment lets the navigation through.
    /// </summary>
    private bool _suppressNavigationLock;
    private bool _setupInProgress;
    /// <summary>
    /// Makes `DeduplicateInstalledMods` run once per preferences object; `ApplyPreferences` clears
    /// it so a newly applied object is merged too.
    /// </summary>
    private bool _installedModsDeduped;
    /// <summary>
    /// `Activated` is raised on later activations as well, so this keeps the start sequence to a
    /// single run.
    /// </summary>
    private bool _startSequenceStarted;
    private Brush? _defaultAppBackgroundBrush;
    private string? _pendingBackdropUri;
    /// <summary>
    /// The first game's platform as last applied; ApplyPreferences hands it on as the previous one.
    /// </summary>
    private string _appliedHaloWars1Platform;

    private bool IsOfflineMode => _runtimeOptions.OfflineMode;

    public MainWindow(RuntimeOptions options)
    {
        // Runs first because the named elements read below, such as `AppRootGrid` and `SetupView`,
        // exist only after it.
        InitializeComponent();
        _runtimeOptions = options;
        _configuration = AppConfiguration.Load(AppContext.BaseDirectory, options.EnvironmentName);
        // Loaded here rather than on Activated, because the area parts read them while they initialize.
        _preferences = _preferencesService.Load();
        // Remembered so that the next `ApplyPreferences` can pass the previously applied platform
        // on.
        _appliedHaloWars1Platform = _preferences.HaloWars1Platform;
        _localModScanner = new LocalModScanner(_metadataService);
        _supabaseOptions = AppConfiguration.ReadSupabaseOptions(_configuration);
        // Created offline too, so no caller needs a null check; offline nothing calls it.
        _supabaseService = new SupabaseService(_supabaseOptions, new SecureStorageService("Haruspis"), ExternalUriLauncher.LaunchOrThrowAsync);
        _supabaseMappingService = new SupabaseMappingService(_supabaseOptions);
        // `IsBaseGame` is passed as a method group, so the coordinator calls back into this window
        // to recognise base content.
        _workshopCoordinator = new WorkshopCoordinator(
            _supabaseService, _supabaseOptions, _supabaseMappingService, _workshopViewModel, IsBaseGame);
        // Velopack reports progress off the UI thread, so the status calls are queued onto it.
        _updatesController = new AppUpdatesController(
            _configuration["Updates:FeedUrl"],
            () => IsOfflineMode,
            (message, percent) => DispatcherQueue.TryEnqueue(() => ShowAppUpdateStatus(message, percent)),
            () => DispatcherQueue.TryEnqueue(HideAppUpdateStatus),
            ConfirmAppUpdateRestartAsync);
        // Captured straight after the XAML is built, so it holds the grid's original background.
        _defaultAppBackgroundBrush = AppRootGrid.Background;

        // One setup page for the window's lifetime; it appears only if `SetupView` contains a
        // `ContentPresenter` named `SetupHost`.
        _setupPage = new SetupPage(_preferencesService, this);
        // Applies the saved preferences before hiding the tab, so the menu is rebuilt by the time
        // navigation returns home.
        _setupPage.SetupCompleted += (_, saved) =>
        {
            ApplyPreferences(saved);
            HideSetupTab();
        };
        if (SetupView.FindName("SetupHost") is ContentPresenter setupHost)
        {
            setupHost.Content = _setupPage;
        }

        // These run after `_preferences` and the services above are set, since the parts read them
        // while they start.
        InitializeLibrary();
        InitializePlayerColors();
        InitializeLookingToPlay();
        InitializeWorkshop();
        InitializeCreator();

        // The home view and the empty-library placeholder both open the same single Preferences
        // window.
        HomeView.OpenPreferencesRequested += (_, _) => OpenPreferencesWindow();
        LibraryView.EmptyMenuPreferencesRequested += (_, _) => OpenPreferencesWindow();
        // Disables the three online sections; moderation is further gated on `IsModerator` at
        // navigation time.
        if (IsOfflineMode)
        {
            WorkshopNavItem.IsEnabled = false;
            CreatorNavItem.IsEnabled = false;
            ModerationNavItem.IsEnabled = false;
            SetStatus("Offline mode: the Workshop, Creator and Moderation sections are unavailable.");
        }

        // The start sequence is deferred to the first activation, because dialogs need a loaded
        // XamlRoot.
        Activated += MainWindow_Activated;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Removes a mod from its parent game menu entry and re-renders the sidebar.
    /// </summary>
    private void RemoveModFromMenu(string modId)
    {
        // Iterates over a copy of the list; only game menus that actually lost a mod get their
        // update flag recomputed.
        foreach (var menu in _menuItems.ToList())
        {
            // Ids are compared exactly, so removal is case-sensitive here.
            if (menu.Mods.RemoveAll(m => m.Id == modId) > 0)
            {
                menu.HasUpdate = menu.Mods.Any(m => m.HasUpdate);
            }
        }

        // Always redraws, even when no menu held the id.
        RenderMenu();
    }

    /// <summary>
    /// Adds a newly installed mod to the sidebar menu under its parent game.
    /// </summary>
    private void AddInstalledModToMenu(ModEntry mod)
    {
        // A mod whose game is switched off in preferences is never added to the sidebar.
        if (!IsGameEnabled(mod.Game))
        {
            return;
        }

        // No owning menu, for instance because that game has no menu yet, means nothing is added.
        var parent = ResolveGameMenu(mod.Game);
        if (parent == null)
        {
            return;
        }

        // An entry already present with the same id is not added again, but the menu's update flag
        // is still recomputed and the list redrawn.
        if (!parent.Mods.Any(m => m.Id == mod.Id))
        {
            // A clone is added, so the sidebar entry is independent of the caller's object.
            var clone = mod.Clone();
            clone.IsInstalled = true;
            clone.HasUpdate = mod.HasUpdate;
            parent.Mods.Add(clone);
        }

        parent.HasUpdate = parent.Mods.Any(m => m.HasUpdate);
        RenderMenu();
    }

    /// <summary>
    /// Finds the sidebar game menu that owns the given game name.
    /// </summary>
    private GameMenuItem? ResolveGameMenu(string gameName)
    {
        // Exact match first
        var exact = _menuItems.FirstOrDefault(g =>
            g.Name.Equals(gameName, StringComparison.OrdinalIgnoreCase));

        // An exact name match, ignoring case, wins over the digit fallback below.
        if (exact != null)
        {
            return exact;
        }

        // Fallback: keep ownership between the first and second game separate.
        if (gameName.Contains('2', StringComparison.OrdinalIgnoreCase))
        {
            return _menuItems.FirstOrDefault(g =>
                g.Name.Contains('2', StringComparison.OrdinalIgnoreCase));
        }

        if (gameName.Contains('1', StringComparison.OrdinalIgnoreCase))
        {
            return _menuItems.FirstOrDefault(g =>
                g.Name.Contains('1', StringComparison.OrdinalIgnoreCase));
        }

        // A name with neither an exact match nor either digit has no owning menu.
        return null;
    }

    /// <summary>
    /// Determines whether a mod carries the "Local" flag.
    /// </summary>
    /// <param name="mod">The mod entry to check.</param>
    /// <returns>True if the mod is a local-only mod; otherwise false.</returns>
    private static bool IsLocalOnlyMod(ModEntry mod)
    {
        return mod.Flags.Any(flag => flag.Equals("Local", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Determines whether a mod id is one of the game base registry ids.
    /// </summary>
    private static bool IsBaseModId(string? id)
    {
        // Null or blank ids are never base ids; any id ending in "-base" counts, ignoring case, so
        // "hw1-base" and "HW2-BASE" both match.
        return !string.IsNullOrWhiteSpace(id) &&
               (id.Equals("hw1-base", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("hw2-base", StringComparison.OrdinalIgnoreCase) ||
                id.EndsWith("-base", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a synthetic "Base" entry from the stock registry content.
    /// </summary>
    private ModEntry? CreateBaseEntry(string gameName, string? platform)
    {
        // Takes the first workshop mod of the same game, ignoring case, that carries a "Base" flag
        // or a base id; before the workshop has loaded this list can be empty and the result is
        // null.
        var baseMod = _workshopCoordinator.WorkshopMods.FirstOrDefault(m =>
            m.Game.Equals(gameName, StringComparison.OrdinalIgnoreCase) &&
            (m.Flags.Any(f => f.Equals("Base", StringComparison.OrdinalIgnoreCase)) ||
             IsBaseModId(m.Id)));

        if (baseMod == null)
        {
            return null;
        }

        // The base entry is always shown as installed and without an update, and it carries no
        // download or patch feed source.
        var entry = baseMod.Clone();
        entry.IsInstalled = true;
        entry.HasUpdate = false;
        // A null platform keeps the workshop entry's own platform.
        entry.Platform = platform ?? entry.Platform;
        // An entry without flags is given a single "Base" flag.
        entry.Flags = baseMod.Flags.Count > 0 ? baseMod.Flags : ["Base"];
        entry.DownloadUrl = string.Empty;
        entry.PatchFeedUrl = string.Empty;
        return entry;
    }

    /// <summary>
    /// Stores or refreshes the install details for a mod when it is installed.
    /// </summary>
    private void PersistInstalledMod(ModEntry mod)
    {
        // Matches by id or by install folder, so a record found by a scan under another id is
        // updated rather than duplicated.
        var existingMod = FindInstalledModMatch(mod);
        var clone = mod.Clone();
        clone.IsInstalled = true;
        // For example, an entry with a blank `InstalledVersion` and `Version` "1.4" is recorded as
        // installed at "1.4".
        clone.InstalledVersion = ResolveInstalledVersion(mod);
        if (existingMod == null)
        {
            // A new record stores the clone, not the caller's object.
            _preferences.InstalledMods.Add(clone);
        }
        else
        {
            // The existing record is updated in place; fields not listed here, such as `Slug` or
            // `Creator`, keep their stored values.
            existingMod.Name = clone.Name;
            existingMod.Game = clone.Game;
            existingMod.Platform = clone.Platform;
            existingMod.Description = clone.Description;
            existingMod.BannerUrl = clone.BannerUrl;
            existingMod.IconUrl = clone.IconUrl;
            existingMod.DownloadUrl = clone.DownloadUrl;
            existingMod.PatchFeedUrl = clone.PatchFeedUrl;
            existingMod.Flags = clone.Flags;
            existingMod.Version = clone.Version;
            existingMod.InstalledVersion = clone.InstalledVersion;
            // A blank install path on the incoming entry leaves the stored path unchanged.
            existingMod.InstallPath = string.IsNullOrWhiteSpace(clone.InstallPath) ? existingMod.InstallPath : clone.InstallPath;
        }

        // Write per-mod metadata
        _metadataService.Save(clone);

        // Back-propagate the metadata path to the caller's entry and the stored record.
        mod.MetadataPath = clone.MetadataPath;
        if (existingMod != null)
        {
            existingMod.MetadataPath = clone.MetadataPath;
        }

        // Saved last, so the stored record already carries the metadata path.
        SavePreferences();
    }

    /// <summary>
    /// Removes an installed mod from local preferences and marks its tracked workshop entry as not installed.
    /// </summary>
    private void RemoveInstalledMod(string modId)
    {
        // Removes every record with that exact, case-sensitive id, then saves before deleting the
        // metadata.
        _preferences.InstalledMods.RemoveAll(m => m.Id == modId);
        SavePreferences();
        _metadataService.Delete(modId);

        // Only the workshop card is reset here; the sidebar is updated separately by
        // `RemoveModFromMenu`.
        var tracked = _workshopCoordinator.WorkshopMods.FirstOrDefault(m => m.Id == modId);
        if (tracked != null)
        {
            // Only installed mods are flagged for updates, so the card's flag goes with the install.
            tracked.HasUpdate = false;
            tracked.SetInstalled(false);
            // Progress goes back to 0 so the card no longer shows a finished download.
            tracked.SetDownloadProgress(0);
        }

        // Re-running the filter lets the Discover list reflect the card's new state.
        _workshopCoordinator.ApplyWorkshopFilter();
    }

    /// <summary>
    /// Creates a game menu item for the sidebar containing the game's base entry and its installed, non-local mods.
    /// </summary>
    /// <param name="name">The display name of the game.</param>
    /// <param name="id">The unique game ID.</param>
    /// <param name="platform">The platform to assign to the base entry, if any.</param>
    /// <returns>A GameMenuItem containing the base entry and installed mods.</returns>
    private GameMenuItem CreateGameMenu(string name, string id, string? platform = null)
    {
        var mods = new List<ModEntry>();

        // Always include the game's base content when it exists in the registry.
        var baseEntry = CreateBaseEntry(name, platform);
        if (baseEntry != null)
        {
            mods.Add(baseEntry);
        }

        // Records are matched on the exact game name, ignoring case; unlike `ResolveGameMenu`
        // there is no digit fallback here.
        foreach (var mod in _preferences.InstalledMods.Where(m =>
                     m.Game.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            // Mods flagged "Local" stay in preferences but never appear in the sidebar.
            if (IsLocalOnlyMod(mod))
            {
                continue;
            }

            // Each record is cloned and its installed version resolved, so the stored record is
            // not touched.
            var clone = mod.Clone();
            clone.IsInstalled = true;
            clone.HasUpdate = mod.HasUpdate;
            clone.InstalledVersion = ResolveInstalledVersion(clone);
            mods.Add(clone);
        }

        // Every game menu gets the same icon address, and it is flagged for updates when any of
        // its entries is, which the base entry never is.
        return new GameMenuItem
        {
            Name = name,
            Id = id,
            IconUrl = "https://cdn2.steamgriddb.com/icon/2c7b84fa30f0cea96a90729afe2970a0.ico",
            Mods = mods,
            HasUpdate = mods.Any(m => m.HasUpdate),
        };
    }

    /// <summary>
    /// Handles top navigation selection changes and navigates to the selected section.
    /// </summary>
    private async void TopNav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Any selection without a non-blank string tag puts the highlight back on the active
        // section without navigating.
        if (args.SelectedItem is not NavigationViewItem item || item.Tag is not string section || string.IsNullOrWhiteSpace(section))
        {
            SetNavigationSelection(_activeSection);
            return;
        }

        await NavigateToSectionAsync(section, initiatedByUser: true);
    }

    /// <summary>
    /// Shows the requested app section.
    /// </summary>
    private async Task NavigateToSectionAsync(string section, bool initiatedByUser = false)
    {
        // The player colour page is closed without animation before any other check, even when the
        // navigation is then refused.
        if (_playerColorPageVisible)
        {
            HidePlayerColorPage(animated: false);
        }

        // The lock applies only to user-initiated navigation; programmatic calls such as the start
        // sequence always pass through.
        if (_navigationLocked && !_suppressNavigationLock && initiatedByUser)
        {
            SetNavigationSelection(_activeSection);
            return;
        }

        // `GetControl` also searches each section's own name scope, so elements named inside a
        // section are found as well.
        var home = this.GetControl<FrameworkElement>("HomeView");
        var library = this.GetControl<FrameworkElement>("LibraryView");
        var workshop = this.GetControl<FrameworkElement>("WorkshopView");
        var settings = this.GetControl<FrameworkElement>("SettingsView");
        var setupView = this.GetControl<FrameworkElement>("SetupView");
        var creatorView = this.GetControl<FrameworkElement>("CreatorView");
        var moderationView = this.GetControl<FrameworkElement>("ModerationView");
        var nav = this.GetControl<NavigationView>("TopNav");

        // The moderation view is not required; `ShowSection` accepts it as null.
        if (home == null || library == null || workshop == null || nav == null || settings == null || setupView == null ||
            creatorView == null)
        {
            return;
        }

        // Any destination other than moderation cancels a moderation load still in progress.
        if (!string.Equals(section, "moderation", StringComparison.OrdinalIgnoreCase))
        {
            _workshopCoordinator.CancelModerationLoad();
        }

        // Tags are matched in lower case, and an unknown tag falls back to the home section.
        switch (section.ToLowerInvariant())
        {
            case "home":
                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "home");
                break;
            case "library":
                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "library");
                break;
            case "workshop":
                // Until the workshop is available, the request is refused; `RunStartSequence`
                // retries once after its first refresh.
                if (!_workshopAvailable)
                {
                    SetNavigationSelection(_activeSection);
                    return;
                }

                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "workshop");
                _workshopCoordinator.ApplyWorkshopFilter();
                break;
            case "creator":
                if (!_creatorEnabled)
                {
                    SetNavigationSelection(_activeSection);
                    return;
                }
                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "creator");
                break;
            case "moderation":
                // Moderation opens only for a signed-in moderator; anyone else stays on the
                // current section.
                if (!_supabaseService.IsModerator)
                {
                    SetNavigationSelection(_activeSection);
                    return;
                }

                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "moderation");
                _workshopCoordinator.LoadModerationModsAsync(null);
                break;
            case "setup":
                // The setup tab goes through `ShowSetupTab`, which also reloads the stored
                // preferences and clears the lock.
                ShowSetupTab();
                break;
            case "settings":
                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "settings");
                // The settings page is created on first use and reloads the stored preferences on
                // each visit.
                ShowSettingsAsync();
                break;
            default:
                ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "home");
                break;
        }

        // `ShowSection` has updated `_activeSection` by now, so the highlight follows the section
        // actually shown.
        SetNavigationSelection(_activeSection);
    }

    /// <summary>
    /// Updates visibility and hit-testability flags for all main app sections.
    /// </summary>
    private void ShowSection(
        FrameworkElement homeView,
        FrameworkElement libraryView,
        FrameworkElement workshopView,
        FrameworkElement settingsView,
        FrameworkElement setupView,
        FrameworkElement creatorView,
        FrameworkElement moderationView,
        string section)
    {
        // At most one view is visible; a section name matching none of these hides all six, and
        // the hidden views stop taking input.
        homeView.Visibility = section == "home" ? Visibility.Visible : Visibility.Collapsed;
        libraryView.Visibility = section == "library" ? Visibility.Visible : Visibility.Collapsed;
        workshopView.Visibility = section == "workshop" ? Visibility.Visible : Visibility.Collapsed;
        settingsView.Visibility = section == "settings" ? Visibility.Visible : Visibility.Collapsed;
        setupView.Visibility = section == "setup" ? Visibility.Visible : Visibility.Collapsed;
        creatorView.Visibility = section == "creator" ? Visibility.Visible : Visibility.Collapsed;
        // Null is tolerated here because callers do not require the moderation view to exist.
        if (moderationView != null)
        {
            moderationView.Visibility = section == "moderation" ? Visibility.Visible : Visibility.Collapsed;
            moderationView.IsHitTestVisible = section == "moderation";
        }

        homeView.IsHitTestVisible = section == "home";
        libraryView.IsHitTestVisible = section == "library";
        workshopView.IsHitTestVisible = section == "workshop";
        settingsView.IsHitTestVisible = section == "settings";
        setupView.IsHitTestVisible = section == "setup";
        creatorView.IsHitTestVisible = section == "creator";

        // The section is stored both in the field and on the view model.
        _activeSection = section;
        _viewModel.ActiveSection = section;

        // The library backdrop follows the selected mod only inside the library; every other
        // section clears it.
        if (section == "library")
        {
            ApplyLibraryBackdrop(_selectedMod);
        }
        else
        {
            ApplyLibraryBackdrop(null);
        }
    }

    /// <summary>
    /// Updates the Discover loading spinner/grid state based on tracked image-load progress.
    /// </summary>
    private void UpdateWorkshopLoadingState()
    {
        var loadingIndicator = this.GetControl<ProgressRing>("WorkshopLoadingIndicator");
        var discoverList = this.GetControl<GridView>("DiscoverList");

        if (loadingIndicator == null || discoverList == null)
        {
            return;
        }

        // Still loading while a pass is active and fewer images have reported than expected; for
        // example, 7 of 12 keeps the spinner running and the grid hidden.
        var stillLoading = _isWorkshopImagesLoading && _workshopImagesLoaded < _workshopImagesExpected;

        loadingIndicator.IsActive = stillLoading;
        loadingIndicator.Visibility = stillLoading ? Visibility.Visible : Visibility.Collapsed;
        // The grid stays Visible at opacity 0 rather than collapsed, so its items are still laid
        // out while hidden, and it ignores input until loading ends.
        discoverList.Visibility = Visibility.Visible;
        discoverList.Opacity = stillLoading ? 0 : 1;
        discoverList.IsHitTestVisible = !stillLoading;

        // Play the entrance animations once images are in
        if (!stillLoading && !_workshopAnimationPlayed)
        {
            AnimateWorkshopItems();
            _workshopAnimationPlayed = true;
        }
    }

    /// <summary>
    /// Handles Discover image-opened events to track preview loading completion.
    /// </summary>
    private void WorkshopImage_ImageOpened(object sender, RoutedEventArgs e)
    {
        // Only events that arrive during a load pass are counted; later ones just refresh the
        // loading state.
        if (_isWorkshopImagesLoading)
        {
            _workshopImagesLoaded++;

            // The time to the first image is logged once, and only while the stopwatch runs.
            if (!_loggedFirstWorkshopImage && _workshopImageLoadStopwatch.IsRunning)
            {
                _loggedFirstWorkshopImage = true;
                Logger.Information(
                    "First workshop image opened after {ElapsedMs} ms",
                    _workshopImageLoadStopwatch.Elapsed.TotalMilliseconds);
            }

            // Uses >=, so events beyond the expected count do no harm; reaching the count ends the
            // pass and resets the stopwatch.
            if (_workshopImagesLoaded >= _workshopImagesExpected)
            {
                _isWorkshopImagesLoading = false;
                if (_workshopImageLoadStopwatch.IsRunning)
                {
                    Logger.Information(
                        "Workshop images finished loading ({Loaded}/{Expected}) in {ElapsedMs} ms",
                        _workshopImagesLoaded,
                        _workshopImagesExpected,
                        _workshopImageLoadStopwatch.Elapsed.TotalMilliseconds);
                    _workshopImageLoadStopwatch.Reset();
                }
            }
        }

        UpdateWorkshopLoadingState();
    }

    /// <summary>
    /// Handles Discover image-failed events by reusing image-open accounting.
    /// </summary>
    private void WorkshopImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // A failed preview counts as finished, so one broken image cannot keep the spinner running
        // for good.
        WorkshopImage_ImageOpened(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Applies staggered entrance animations to each mod card
    /// once the Discover page images have finished loading.
    /// </summary>
    private void AnimateWorkshopItems()
    {
        var discoverList = this.GetControl<GridView>("DiscoverList");
        if (discoverList == null)
        {
            return;
        }

        // Forces a layout pass so item containers exist before `ItemsPanelRoot` and its children
        // are read.
        discoverList.UpdateLayout();

        var itemsPanel = discoverList.ItemsPanelRoot;
        if (itemsPanel == null || itemsPanel.Children.Count == 0)
        {
            return;
        }

        // Only the containers currently in the panel are animated; each starts i × 50 ms later, so
        // the tenth item (i = 9) starts at 450 ms and ends at 670 ms.
        for (var i = 0; i < itemsPanel.Children.Count; i++)
        {
            if (itemsPanel.Children[i] is not GridViewItem gridItem)
            {
                continue;
            }

            // Opacity is set to 0 up front, so an item does not show at full strength before its
            // delayed start.
            gridItem.Opacity = 0;
            // An existing `CompositeTransform` is reused; any other kind of transform is replaced
            // so the property paths below resolve.
            var transform = gridItem.RenderTransform as CompositeTransform;
            if (transform == null)
            {
                transform = new CompositeTransform();
                gridItem.RenderTransform = transform;
            }
            transform.TranslateY = 20;
            transform.ScaleX = 0.98;
            transform.ScaleY = 0.98;
            // A centred origin makes the 0.98 scale grow out from the middle of the card.
            gridItem.RenderTransformOrigin = new Point(0.5, 0.5);

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            var opacityAnim = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
                BeginTime = TimeSpan.FromMilliseconds(i * 50),
                EasingFunction = ease,
            };
            Storyboard.SetTarget(opacityAnim, gridItem);
            Storyboard.SetTargetProperty(opacityAnim, "Opacity");

            var translateAnim = new DoubleAnimation
            {
                From = 20,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220),
                BeginTime = TimeSpan.FromMilliseconds(i * 50),
                EasingFunction = ease,
            };
            Storyboard.SetTarget(translateAnim, gridItem);
            // This property path reaches `TranslateY` through `RenderTransform`, which is why a
            // `CompositeTransform` must be in place.
            Storyboard.SetTargetProperty(translateAnim, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)");

            var scaleXAnim = new DoubleAnimation
            {
                From = 0.98,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
                BeginTime = TimeSpan.FromMilliseconds(i * 50),
                EasingFunction = ease,
            };
            Storyboard.SetTarget(scaleXAnim, gridItem);
            Storyboard.SetTargetProperty(scaleXAnim, "(UIElement.RenderTransform).(CompositeTransform.ScaleX)");

            var scaleYAnim = new DoubleAnimation
            {
                From = 0.98,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
                BeginTime = TimeSpan.FromMilliseconds(i * 50),
                EasingFunction = ease,
            };
            Storyboard.SetTarget(scaleYAnim, gridItem);
            Storyboard.SetTargetProperty(scaleYAnim, "(UIElement.RenderTransform).(CompositeTransform.ScaleY)");

            // Each item gets its own storyboard, so the four animations start together with that
            // item's delay.
            var storyboard = new Storyboard();
            storyboard.Children.Add(opacityAnim);
            storyboard.Children.Add(translateAnim);
            storyboard.Children.Add(scaleXAnim);
            storyboard.Children.Add(scaleYAnim);
            storyboard.Begin();
        }
    }

    /// <summary>
    /// Routes library view key presses to gamepad-style navigation.
    /// </summary>
    private void LibraryView_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only keys consumed by gamepad navigation are marked handled; all others continue to
        // bubble.
        if (HandleGamepadNavigation(e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles right-click context menu for a mod item, showing the installed mod context flyout.
    /// </summary>
    private void ModItem_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // Rows whose data context is not a `ModEntry`, such as section headers, get no context
        // menu.
        var mod = element.DataContext as ModEntry;
        if (mod == null)
        {
            return;
        }

        // The right-clicked mod becomes the selection before its menu opens.
        UpdateSelectedMod(mod);

        // The event is marked handled only when the element actually has a flyout to show.
        var flyout = element.ContextFlyout;
        if (flyout != null)
        {
            flyout.ShowAt(element);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles "Uninstall" click from the context menu.
    /// </summary>
    private async void ModContextUninstall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement menuItem)
        {
            return;
        }

        // The mod comes from the menu item's `Tag`, not from its data context.
        var mod = menuItem.Tag as ModEntry;
        if (mod == null)
        {
            return;
        }

        await UninstallModAsync(mod);
    }

    /// <summary>
    /// Sets the visual selection state of navigation items.
    /// </summary>
    private void SetNavigationSelection(string tag)
    {
        var nav = this.GetControl<NavigationView>("TopNav");
        if (nav == null)
        {
            return;
        }

        // Only `MenuItems` are searched, matching tags while ignoring case; with no match the
        // current selection stays as it is.
        var item = nav.MenuItems.OfType<NavigationViewItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase));

        // Skipping an item that is already selected avoids raising another selection change.
        if (item != null && !ReferenceEquals(nav.SelectedItem, item))
        {
            // Brackets the assignment so the selection change it raises is not refused by the
            // navigation lock.
            _suppressNavigationLock = true;
            nav.SelectedItem = item;
            _suppressNavigationLock = false;
        }
    }

    /// <summary>
    /// Shows the setup wizard tab and hides other views.
    /// </summary>
    private void ShowSetupTab()
    {
        var setupView = this.GetControl<FrameworkElement>("SetupView");
        var home = this.GetControl<FrameworkElement>("HomeView");
        var library = this.GetControl<FrameworkElement>("LibraryView");
        var workshop = this.GetControl<FrameworkElement>("WorkshopView");
        var settings = this.GetControl<FrameworkElement>("SettingsView");
        var creatorView = this.GetControl<FrameworkElement>("CreatorView");
        var moderationView = this.GetControl<FrameworkElement>("ModerationView");
        // The moderation view may be missing; the setup view and the other five views are
        // required.
        if (setupView == null || home == null || library == null || workshop == null || settings == null || creatorView == null)
        {
            return;
        }

        // Marks setup as running, then reloads the stored preferences so the wizard shows what is
        // on disk rather than in memory.
        _setupInProgress = true;
        _setupPage?.LoadPreferences(_preferencesService.Load());
        // Setup always unlocks navigation.
        _navigationLocked = false;
        ShowSection(home, library, workshop, settings, setupView, creatorView, moderationView, "setup");
    }

    /// <summary>
    /// Hides the setup wizard tab and returns to the home view.
    /// </summary>
    private void HideSetupTab()
    {
        var setupView = this.GetControl<FrameworkElement>("SetupView");
        if (setupView == null)
        {
            return;
        }

        // The tab is hidden directly; the view only leaves for home when setup was the active
        // section.
        setupView.Visibility = Visibility.Collapsed;
        setupView.IsHitTestVisible = false;
        _setupInProgress = false;
        if (_activeSection == "setup")
        {
            // Navigate to home instead of setup
            NavigateToSectionAsync("home");
        }

        // Finishing setup is the point where the app update check runs for a first-run user.
        RequestAppUpdateCheck();
    }

    /// <summary>
    /// Handles mod item selection changes.
    /// </summary>
    private void ModsList_ItemClick(ListView sender, ItemClickEventArgs args)
    {
        if (args.ClickedItem is ModEntry mod)
        {
            UpdateSelectedMod(mod);
        }
    }

    /// <summary>
    /// Runs the start sequence once the window is first activated and its content is loaded, so
    /// dialogs have a XamlRoot.
    /// </summary>
    private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        if (_startSequenceStarted)
        {
            return;
        }

        // Set before any deferral, so a second activation that comes before `Loaded` cannot attach
        // the handler twice.
        _startSequenceStarted = true;
        if (AppRootGrid.IsLoaded)
        {
            RunStartSequence();
            return;
        }

        // The handler detaches itself, so the start sequence runs once even if `Loaded` fires
        // again.
        void OnLoaded(object s, RoutedEventArgs e)
        {
            AppRootGrid.Loaded -= OnLoaded;
            RunStartSequence();
        }

        AppRootGrid.Loaded += OnLoaded;
    }

    private async void RunStartSequence()
    {
        try
        {
            // Duplicates are merged before the menu is built, so the sidebar never lists the same
            // mod twice.
            DeduplicateInstalledMods();
            SyncInstalledFromMetadata();
            BuildMenu();
            // Captured before the first restore attempt, which can change the stored id.
            var lastSelectedModId = _preferences.LastSelectedModId;
            if (!TryRestoreSelectedMod())
            {
                SelectLibraryBaseMod();
            }

            // A first run opens setup first; otherwise the update check runs straight away.
            if (!_preferences.WelcomeSeen)
            {
                await EnsureFirstRunSetupAsync();
            }
            else
            {
                RequestAppUpdateCheck();
            }

            // For example, "Discover" opens the workshop, while any unrecognised value, including
            // null, opens home.
            var startSection = _preferences.PreferredStartPage switch
            {
                "Library" => "library",
                "Workshop" or "Discover" => "workshop",
                _ => "home",
            };
            await NavigateToSectionAsync(startSection);
            // Offline, no workshop refresh happens, so base entries and the workshop section stay
            // unavailable.
            if (!IsOfflineMode)
            {
                await RefreshWorkshopAsync(true);
                // The base games' entries come with the workshop, so a base game selected last time
                // is found only now.
                if (_selectedMod == null)
                {
                    // The captured id is put back so the second attempt can find a base entry that
                    // arrived with the workshop.
                    _preferences.LastSelectedModId = lastSelectedModId;
                    // The first restore saved the id cleared, so the one restored now is saved again.
                    if (TryRestoreSelectedMod())
                    {
                        SavePreferences();
                    }
                    else
                    {
                        SelectLibraryBaseMod();
                    }
                }

                // The workshop refuses to open until its first refresh has made it available.
                if (startSection == "workshop" && _activeSection == "home")
                {
                    await NavigateToSectionAsync(startSection);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception raised anywhere in the async void start sequence is logged here instead
            // of reaching the dispatcher.
            Logger.Error(ex, "Start sequence failed");
        }
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // The window owns this client, so it is disposed when the window closes.
        _httpClient.Dispose();
    }

    /// <summary>
    /// Finds a named element in the window or in the section controls' own name scopes.
    /// </summary>
    private T? GetControl<T>(string name) where T : class
    {
        // Returns null until the window has content.
        if (Content is not FrameworkElement root)
        {
            return null;
        }

        // The window's own scope is tried first, then each section's scope in turn; a name found
        // with the wrong type is skipped.
        if (root.FindName(name) is T direct)
        {
            return direct;
        }

        FrameworkElement[] sections = [HomeView, LibraryView, WorkshopView, SettingsView, SetupView, CreatorView, ModerationView];
        return sections.Select(section => section.FindName(name)).OfType<T>().FirstOrDefault();
    }

    private void SavePreferences()
    {
        // Saves the whole current preferences object.
        _preferencesService.Save(_preferences);
    }

    private void SetStatus(string message)
    {
        Logger.Information("Status: {Message}", message);
        StatusText.Text = message;
    }

    private ContentDialog CreateThemedDialog()
    {
        // Uses `Content.XamlRoot`, so a dialog can only be shown once the content is loaded, as
        // the start sequence ensures; "Light", ignoring case, gives a light dialog and every other
        // theme value a dark one.
        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style,
            RequestedTheme = string.Equals(_preferences.Theme, "Light", StringComparison.OrdinalIgnoreCase)
                ? ElementTheme.Light
                : ElementTheme.Dark,
        };
    }

    private async Task<bool> ConfirmAppUpdateRestartAsync(string version)
    {
        var dialog = CreateThemedDialog();
        dialog.Title = "Update ready";
        dialog.Content = $"Haruspis {version} has been downloaded. Restart now to finish the update?";
        dialog.PrimaryButtonText = "Restart";
        dialog.CloseButtonText = "Later";
        // True only when Restart is chosen; Later or closing the dialog returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The one place saved preferences take effect, for the Settings page, the setup tab, the
    /// first-run setup window and the Preferences window alike.
    /// </summary>
    private void ApplyPreferences(Preferences saved)
    {
        // The previous platform is read before `_preferences` is replaced.
        var previousPlatform = _appliedHaloWars1Platform;
        _preferences = saved;
        // Clearing the flag lets the new object's duplicate records be merged and, if any were
        // merged, saved.
        _installedModsDeduped = false;
        DeduplicateInstalledMods();
        ApplyHaloWars1PlatformPreference(previousPlatform);
        _discordService.ApplyPreferences(_preferences.DiscordStatusEnabled);
        // A forced rebuild is needed because the enabled games or the first game's platform may
        // have changed.
        BuildMenu(forceRefresh: true);
        SyncInstalledVersionsAndUpdates();
        // The selection is looked up again in the rebuilt menu, where a disabled game's mods are gone.
        _selectedMod = null;
        if (!TryRestoreSelectedMod())
        {
            SelectLibraryBaseMod();
        }
    }

    private Task ShowSettingsAsync()
    {
        // The page and its handlers are created once, so repeat visits do not attach the events
        // twice.
        if (_settingsPage == null)
        {
            _settingsPage = new SettingsPage(_preferencesService, this);
            _settingsPage.PreferencesSaved += (_, saved) => ApplyPreferences(saved);
            _settingsPage.ScanRequested += async (_, folder) => await ScanModsFolderAsync(folder);
            if (SettingsView.FindName("SettingsHost") is ContentPresenter host)
            {
                host.Content = _settingsPage;
            }
        }

        // Each visit reloads from disk, so the page always shows the stored values.
        _settingsPage.LoadPreferences(_preferencesService.Load());
        return Task.CompletedTask;
    }

    /// <summary>
    /// The window saves through the service and closes itself, so on Closed the stored preferences
    /// are applied; they are unchanged when it was closed without saving.
    /// </summary>
    private void OpenPreferencesWindow()
    {
        // Bring an already open window to the front instead of opening a second one.
        if (_preferencesWindow != null)
        {
            _preferencesWindow.Activate();
            return;
        }

        _preferencesWindow = new PreferencesWindow(_preferencesService) { Preferences = _preferencesService.Load() };
        // Closing clears the instance and applies whatever is stored, whether or not the user
        // saved.
        _preferencesWindow.Closed += (_, _) =>
        {
            _preferencesWindow = null;
            ApplyPreferences(_preferencesService.Load());
        };
        _preferencesWindow.Activate();
    }

    /// <summary>
    /// Merges installed records that describe the same mod, once per loaded preferences.
    /// </summary>
    private void DeduplicateInstalledMods()
    {
        if (_installedModsDeduped)
        {
            return;
        }

        _installedModsDeduped = true;
        var kept = new List<ModEntry>();
        // Walks records in stored order: the first record of each mod is kept, and later matches
        // only fill its blank fields.
        foreach (var mod in _preferences.InstalledMods)
        {
            var match = kept.FirstOrDefault(entry => IsSameInstalledMod(entry, mod));
            if (match == null)
            {
                kept.Add(mod);
            }
            else
            {
                // For example, records with ids "a" and "b" that share an install folder merge
                // into "a", and the count drops by one.
                MergeInstalledMod(match, mod);
            }
        }

        // The list is replaced and saved only when at least one record was merged away.
        if (kept.Count != _preferences.InstalledMods.Count)
        {
            Logger.Information("Merged {Count} duplicate installed mod records", _preferences.InstalledMods.Count - kept.Count);
            _preferences.InstalledMods = kept;
            SavePreferences();
        }
    }

    private ModEntry? FindInstalledModMatch(ModEntry mod)
    {
        return _preferences.InstalledMods.FirstOrDefault(entry => IsSameInstalledMod(entry, mod));
    }

    /// <summary>
    /// The same id, or the same install folder (a mod found by a scan under another id).
    /// </summary>
    private static bool IsSameInstalledMod(ModEntry a, ModEntry b)
    {
        // A blank id on the first record never matches by id; ids are compared ignoring case.
        if (!string.IsNullOrWhiteSpace(a.Id) && a.Id.Equals(b.Id, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var pathA = ModsPathService.Normalize(a.InstallPath);
        // Falls back to comparing normalised install folders; an empty normalised path never
        // matches.
        return pathA.Length > 0 && pathA.Equals(ModsPathService.Normalize(b.InstallPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills the target's blank fields from the source; returns whether anything changed.
    /// </summary>
    private static bool MergeInstalledMod(ModEntry target, ModEntry source)
    {
        var changed = false;
        string Fill(string current, string incoming)
        {
            // A field that already has a value is kept, and a blank incoming value never
            // overwrites; for example, `Version` "" with incoming "1.2" becomes "1.2" and sets
            // changed.
            if (!string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(incoming))
            {
                return current;
            }

            changed = true;
            return incoming;
        }

        target.Name = Fill(target.Name, source.Name);
        target.Slug = Fill(target.Slug, source.Slug);
        target.Game = Fill(target.Game, source.Game);
        target.Platform = Fill(target.Platform, source.Platform);
        target.Description = Fill(target.Description, source.Description);
        target.Creator = Fill(target.Creator, source.Creator);
        target.HomepageUrl = Fill(target.HomepageUrl, source.HomepageUrl);
        target.BannerUrl = Fill(target.BannerUrl, source.BannerUrl);
        target.IconUrl = Fill(target.IconUrl, source.IconUrl);
        target.DownloadUrl = Fill(target.DownloadUrl, source.DownloadUrl);
        target.PatchFeedUrl = Fill(target.PatchFeedUrl, source.PatchFeedUrl);
        target.Version = Fill(target.Version, source.Version);
        target.InstalledVersion = Fill(target.InstalledVersion, source.InstalledVersion);
        target.InstallPath = Fill(target.InstallPath, source.InstallPath);
        target.MetadataPath = Fill(target.MetadataPath, source.MetadataPath);
        // Flags are copied into a new list, and only when the target has none.
        if (target.Flags.Count == 0 && source.Flags.Count > 0)
        {
            target.Flags = source.Flags.ToList();
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// The version on disk: the recorded installed version, else the version the entry carries.
    /// </summary>
    private static string ResolveInstalledVersion(ModEntry mod)
    {
        // For example, `InstalledVersion` "" with `Version` "2.0" gives "2.0".
        return string.IsNullOrWhiteSpace(mod.InstalledVersion) ? mod.Version : mod.InstalledVersion;
    }

    private bool IsGameEnabled(string game)
    {
        // Any game name containing '2' follows the second game's setting; every other name,
        // including unknown ones, follows the first's.
        return game.Contains('2', StringComparison.Ordinal) ? _preferences.PlaysHaloWars2 : _preferences.PlaysHaloWars1;
    }

    /// <summary>
    /// Builds a game menu per enabled game; without forceRefresh a menu already built is only drawn
    /// again.
    /// </summary>
    private void BuildMenu(bool forceRefresh = false)
    {
        // Menus are rebuilt only when forced or when none exist yet; otherwise the current menus
        // are redrawn as they are.
        if (forceRefresh || _menuItems.Count == 0)
        {
            _menuItems.Clear();
            if (_preferences.PlaysHaloWars1)
            {
                // A blank platform becomes null, so the base entry keeps the workshop entry's
                // platform.
                var platform = string.IsNullOrWhiteSpace(_preferences.HaloWars1Platform) ? null : _preferences.HaloWars1Platform;
                _menuItems.Add(CreateGameMenu("Halo Wars 1", "hw1", platform));
            }

            if (_preferences.PlaysHaloWars2)
            {
                _menuItems.Add(CreateGameMenu("Halo Wars 2", "hw2"));
            }
        }

        RenderMenu();
    }

    /// <summary>
    /// Shows the menu in the library sidebar as one flat list: each game's header, then its entries.
    /// </summary>
    private void RenderMenu()
    {
        var modsList = GetControl<ListView>("ModsList");
        var placeholder = GetControl<FrameworkElement>("EmptyMenuPlaceholder");
        // The placeholder shows when no game is enabled, even if the list itself is not found.
        if (placeholder != null)
        {
            placeholder.Visibility = _menuItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        if (modsList == null)
        {
            return;
        }

        // The list is flattened into one sequence; two games with 3 and 2 entries give 7 rows, a
        // header in front of each game's entries.
        var items = new List<object>();
        foreach (var game in _menuItems)
        {
            items.Add(new ModMenuSectionHeader { Title = game.DisplayName, HasUpdate = game.HasUpdate });
            items.AddRange(game.Mods);
        }

        modsList.ItemsSource = items;
        // The rebuilt entries are new copies, so the selection moves to the copy with the same id.
        var selected = _selectedMod == null
            ? null
            : items.OfType<ModEntry>().FirstOrDefault(mod => mod.Id.Equals(_selectedMod.Id, StringComparison.OrdinalIgnoreCase));
        if (selected != null)
        {
            _selectedMod = selected;
        }

        // Setting this to null clears the list selection when no rebuilt entry has the selected
        // id.
        modsList.SelectedItem = selected;
    }
}
