/*
 * Backs the creator page, sign-in and moderation page. Creator tools are enabled only when the app
 * is online and the Supabase URL and anon key are set. An AuthController is built from callbacks
 * into this window, and the view's sign-in, refresh, create, manage and preview events are routed
 * to it, to the Supabase service or to new windows. The workshop coordinator's mod-list events
 * feed both views, always through RunOnUiThread. When the tools are enabled, the saved session and
 * the game list load in the background after the events are wired.
 */
using Haruspis.Models;
using Haruspis.UI.Shell.Controllers;
using Haruspis.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis;

/// <summary>
/// MainWindow's part for the creator page, sign-in and moderation.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Set once in InitializeCreator and true only when not offline, the Supabase URL is non-blank
    /// and an anon key exists.
    /// </summary>
    private bool _creatorEnabled;
    /// <summary>
    /// Assigned in InitializeCreator, so the view handlers that call it must not fire before that
    /// method runs.
    /// </summary>
    private AuthController _authController = null!;
    /// <summary>
    /// Count from the latest MyModsUpdated, reset to 0 on sign-out; the controller reads it through
    /// a lambda, so it always sees the current value.
    /// </summary>
    private int _lastSupabaseModCount;

    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeCreator()
    {
        // When any of the three checks fails, the rest of InitializeCreator still wires events but
        // returns before any session or game load.
        _creatorEnabled = !IsOfflineMode
            && !string.IsNullOrWhiteSpace(_supabaseOptions.Url)
            && _supabaseOptions.HasAnonKey;

        // The controller gets lambdas and method groups instead of values, so it reads offline
        // mode, the view and the mod count when it needs them and pushes status, syncs, moderator
        // state, diagnostics and sign-out back into this window.
        _authController = new AuthController(
            Logger,
            _supabaseService,
            _workshopCoordinator,
            () => IsOfflineMode,
            () => CreatorView != null,
            () => _lastSupabaseModCount,
            SetCreatorStatus,
            LoadDiscordLtpConfigurationAsync,
            SyncLookingToPlayCooldownFromServerAsync,
            SyncRealtimeModPresenceAsync,
            UpdateModeratorFeatures,
            UpdateSupabaseDiagnostics,
            OnSignedOut);

        CreatorView.SignInRequested += async (_, _) => await _authController.SignInAsync();
        CreatorView.SignOutRequested += async (_, _) => await _authController.SignOutAsync();
        CreatorView.RefreshRequested += async (_, _) => await _authController.RefreshProfileAsync();
        CreatorView.CreateModRequested += CreatorView_CreateModRequested;
        CreatorView.ManageRequested += (_, id) => OpenManageModWindow(id);
        CreatorView.PreviewRequested += (_, id) => new PreviewWindow(_supabaseService, id).Activate();

        // The returned task is discarded; its result reaches the moderation view through
        // ModerationModsUpdated below.
        ModerationView.RefreshRequested += (_, filter) => _ = _workshopCoordinator.LoadModerationModsAsync(filter);
        ModerationView.ManageRequested += (_, id) => OpenManageModWindow(id);
        ModerationView.PreviewRequested += (_, id) => new PreviewWindow(_supabaseService, id).Activate();

        // The count is stored where the event is raised, while only the view change is marshalled
        // to the UI thread.
        _workshopCoordinator.MyModsUpdated += (_, e) =>
        {
            _lastSupabaseModCount = e.Mods.Count;
            RunOnUiThread(() => CreatorView.SetMods(e.Mods, e.ErrorMessage));
        };
        // A moderation load error still replaces the list with e.Mods and is also shown in the
        // window's status line.
        _workshopCoordinator.ModerationModsUpdated += (_, e) => RunOnUiThread(() =>
        {
            ModerationView.SetMods(e.Mods);
            if (e.ErrorMessage != null)
            {
                SetStatus("Moderation list failed: " + e.ErrorMessage);
            }
        });

        // Runs before the early return, so the moderation item's visibility is set even when
        // creator tools are off.
        UpdateModeratorFeatures();
        if (!_creatorEnabled)
        {
            // Disabling the nav item and returning here means neither session restore nor the game
            // list is ever started in this state.
            CreatorNavItem.IsEnabled = false;
            CreatorView.SetStatus(IsOfflineMode
                ? "Offline mode enabled. Creator tools are unavailable."
                : "Supabase settings are missing. Creator tools are unavailable.");
            return;
        }

        // Both tasks are started without awaiting, so the constructor is not held up; each reports
        // its own outcome to the view.
        _ = RestoreSessionAsync();
        _ = LoadCreatorGamesAsync();
    }

    /// <summary>
    /// Restores a saved session and loads the user's mods; no sign-in follows, so the Looking To
    /// Play cooldown and the live players are synced here as sign-in does.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        await _authController.RefreshProfileAsync();
        await SyncLookingToPlayCooldownFromServerAsync();
        await SyncRealtimeModPresenceAsync();
    }

    private async Task LoadCreatorGamesAsync()
    {
        try
        {
            CreatorView.SetGames(await _supabaseService.GetGamesAsync());
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to load games for the create form");
            // A failed game load is shown in the create form's result line rather than as a
            // dialog.
            CreatorView.SetCreateResult("Could not load the games: " + ex.Message, created: false);
        }
    }

    /// <summary>
    /// Async void event handler: the catch turns a failed create into a logged error and a message
    /// in the form instead of an exception on the UI thread.
    /// </summary>
    private async void CreatorView_CreateModRequested(object? sender, CreateModRequest request)
    {
        try
        {
            var mod = await _supabaseService.CreateModAsync(request.Name, request.GameId, request.Summary);
            _workshopCoordinator.AddMyMod(mod);
            CreatorView.SetCreateResult($"Created {mod.Name}. Use Manage to add a release.", created: true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to create mod {Name}", request.Name);
            CreatorView.SetCreateResult("Could not create the mod: " + ex.Message, created: false);
        }
    }

    /// <summary>
    /// Each call opens a separate window; its DataChanged reloads your mods, then the moderation
    /// list, then the workshop, one after another.
    /// </summary>
    private void OpenManageModWindow(Guid modId)
    {
        var window = new ManageModWindow(_supabaseService, modId);
        window.DataChanged += async (_, _) =>
        {
            await _workshopCoordinator.LoadMyModsAsync();
            await _workshopCoordinator.LoadModerationModsAsync();
            await RefreshWorkshopAsync(false);
        };
        window.Activate();
    }

    /// <summary>
    /// Shows the moderation item only to moderators, and leaves the moderation page when the user
    /// no longer is one.
    /// </summary>
    private void UpdateModeratorFeatures() => RunOnUiThread(() =>
    {
        // Read once so the nav item and the creator view show the same moderator state.
        var isModerator = _supabaseService.IsModerator;
        ModerationNavItem.Visibility = isModerator ? Visibility.Visible : Visibility.Collapsed;

        CreatorView.SetUser(_supabaseService.IsSignedIn ? CurrentUserName() : null, isModerator);
        // Only the moderation page is left; a non-moderator on any other section stays where they
        // are.
        if (!isModerator && _activeSection == "moderation")
        {
            _ = NavigateToSectionAsync("creator");
        }
    });

    /// <summary>
    /// The count comes from the caller, the controller, not from _lastSupabaseModCount.
    /// </summary>
    private void UpdateSupabaseDiagnostics(int count) => RunOnUiThread(() =>
        CreatorView.SetDiagnostics(_supabaseService.IsSignedIn
            ? $"Signed in as {CurrentUserName()}; {count} of your mods loaded."
            : "Not signed in."));

    private void OnSignedOut() => RunOnUiThread(() =>
    {
        // Zeroed so the controller does not report the previous user's mod count after sign-out.
        _lastSupabaseModCount = 0;
        CreatorView.SetMods(null);
        CreatorView.SetUser(null, false);
        // An empty message with created set to true clears any earlier create result.
        CreatorView.SetCreateResult(string.Empty, created: true);
    });

    private void SetCreatorStatus(string message) => RunOnUiThread(() => CreatorView.SetStatus(message));

    /// <summary>
    /// Falls back from display name to username to session user id, skipping empty strings: an
    /// empty display name with username "abc" gives "abc", and no profile and no session give
    /// "unknown user".
    /// </summary>
    private string CurrentUserName()
    {
        var profile = _supabaseService.CurrentProfile;
        return profile?.DisplayName is { Length: > 0 } name ? name
            : profile?.Username is { Length: > 0 } user ? user
            : _supabaseService.CurrentSession?.UserId?.ToString() ?? "unknown user";
    }

    /// <summary>
    /// On the UI thread the action runs before this returns; otherwise it is queued and runs later,
    /// so callers off the UI thread cannot rely on it having run.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
        }
        else
        {
            DispatcherQueue.TryEnqueue(() => action());
        }
    }
}
