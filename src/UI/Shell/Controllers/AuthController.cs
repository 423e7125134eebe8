/*
 * Runs Discord sign-in, sign-out and profile refresh against the Supabase service, then drives the
 * workshop coordinator and callbacks supplied by the host so that mod lists, moderator features,
 * diagnostics and status text follow the session. The controller keeps no state of its own, and it
 * reads offline mode, creator view and the last mod count through delegates on every call. Each
 * public method checks offline mode before touching the service and awaits its steps in a fixed
 * order. An exception from any step inside the try block is logged and shown as a status message
 * instead of being rethrown.
 */
using System;
using System.Threading.Tasks;
using Haruspis.Services;
using Serilog;

namespace Haruspis.UI.Shell.Controllers;

internal sealed class AuthController
{
    private readonly ILogger _logger;
    private readonly ISupabaseService _supabaseService;
    private readonly WorkshopCoordinator _workshopCoordinator;
    /// <summary>
    /// Read at the start of each public method, so a mode change applies on the next call.
    /// </summary>
    private readonly Func<bool> _isOfflineMode;
    private readonly Func<bool> _hasCreatorView;
    /// <summary>
    /// Read only after the mod loads in each method, and passed straight to
    /// _updateSupabaseDiagnostics.
    /// </summary>
    private readonly Func<int> _getLastSupabaseModCount;
    private readonly Action<string> _setCreatorStatus;
    private readonly Func<Task> _loadDiscordLtpConfigurationAsync;
    private readonly Func<Task> _syncLookingToPlayCooldownFromServerAsync;
    private readonly Func<Task> _syncRealtimeModPresenceAsync;
    private readonly Action _updateModeratorFeatures;
    private readonly Action<int> _updateSupabaseDiagnostics;
    private readonly Action _onSignedOut;

    public AuthController(
        ILogger logger,
        ISupabaseService supabaseService,
        WorkshopCoordinator workshopCoordinator,
        Func<bool> isOfflineMode,
        Func<bool> hasCreatorView,
        Func<int> getLastSupabaseModCount,
        Action<string> setCreatorStatus,
        Func<Task> loadDiscordLtpConfigurationAsync,
        Func<Task> syncLookingToPlayCooldownFromServerAsync,
        Func<Task> syncRealtimeModPresenceAsync,
        Action updateModeratorFeatures,
        Action<int> updateSupabaseDiagnostics,
        Action onSignedOut)
    {
        _logger = logger;
        _supabaseService = supabaseService;
        _workshopCoordinator = workshopCoordinator;
        _isOfflineMode = isOfflineMode;
        _hasCreatorView = hasCreatorView;
        _getLastSupabaseModCount = getLastSupabaseModCount;
        _setCreatorStatus = setCreatorStatus;
        _loadDiscordLtpConfigurationAsync = loadDiscordLtpConfigurationAsync;
        _syncLookingToPlayCooldownFromServerAsync = syncLookingToPlayCooldownFromServerAsync;
        _syncRealtimeModPresenceAsync = syncRealtimeModPresenceAsync;
        _updateModeratorFeatures = updateModeratorFeatures;
        _updateSupabaseDiagnostics = updateSupabaseDiagnostics;
        _onSignedOut = onSignedOut;
    }

    /// <summary>
    /// Returns without changing the status text when a session already exists. The steps run one
    /// after another, so no load starts before sign-in and InitializeAsync finish.
    /// </summary>
    public async Task SignInAsync()
    {
        if (_isOfflineMode())
        {
            _setCreatorStatus("Offline mode enabled. Sign-in is unavailable.");
            return;
        }

        if (_supabaseService.IsSignedIn)
        {
            return;
        }

        try
        {
            _setCreatorStatus("Opening Discord sign-in...");
            await _supabaseService.SignInWithDiscordAsync();
            await _supabaseService.InitializeAsync();
            await _loadDiscordLtpConfigurationAsync();
            await _workshopCoordinator.LoadMyModsAsync();
            // Moderator features update after the user's own mods load and before the moderation
            // list loads.
            _updateModeratorFeatures();
            await _workshopCoordinator.LoadModerationModsAsync();
            _updateSupabaseDiagnostics(_getLastSupabaseModCount());
            _setCreatorStatus("Signed in. You can now manage your mods.");
            // These syncs run after the success message, so if either one throws, the status
            // switches to "Sign-in failed" even though the session and the loaded mods remain.
            await _syncLookingToPlayCooldownFromServerAsync();
            await _syncRealtimeModPresenceAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Discord sign-in failed");
            _setCreatorStatus($"Sign-in failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns silently when no session exists.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (_isOfflineMode())
        {
            _setCreatorStatus("Offline mode enabled. Sign-out is unavailable.");
            return;
        }

        if (!_supabaseService.IsSignedIn)
        {
            return;
        }

        try
        {
            await _supabaseService.SignOutAsync();
            // Pending loads are cancelled and the user's mods are cleared before the moderation
            // list reloads, and that reload happens only after the service sign-out has completed.
            _workshopCoordinator.CancelMyModsLoad();
            _workshopCoordinator.CancelModerationLoad();
            _workshopCoordinator.ClearMyMods();
            await _workshopCoordinator.LoadModerationModsAsync();
            _updateModeratorFeatures();
            _updateSupabaseDiagnostics(_getLastSupabaseModCount());
            _setCreatorStatus("Signed out.");
            // The host's sign-out handler runs after the status is set and before the LTP
            // configuration and presence reload.
            _onSignedOut();
            await _loadDiscordLtpConfigurationAsync();
            await _syncRealtimeModPresenceAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Sign-out failed");
            _setCreatorStatus($"Sign-out failed: {ex.Message}");
        }
    }

    public async Task RefreshProfileAsync()
    {
        // Creator view is checked before offline mode, so without a creator view the method
        // returns with no status message. This method does not check whether a session exists.
        if (!_hasCreatorView())
        {
            return;
        }

        if (_isOfflineMode())
        {
            _setCreatorStatus("Offline mode enabled. Profile refresh is unavailable.");
            return;
        }

        try
        {
            await _supabaseService.InitializeAsync();
            await _loadDiscordLtpConfigurationAsync();
            // Moderator features update before the mods reload; diagnostics read the mod count
            // after both loads, so they show the count from those loads.
            _updateModeratorFeatures();
            await _workshopCoordinator.LoadMyModsAsync();
            await _workshopCoordinator.LoadModerationModsAsync();
            _updateSupabaseDiagnostics(_getLastSupabaseModCount());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to refresh Supabase profile");
            _setCreatorStatus($"Refresh failed: {ex.Message}");
        }
    }
}
