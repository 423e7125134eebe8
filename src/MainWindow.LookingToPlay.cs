/*
 * Drives Looking To Play, the live-player line for the selected mod and the Discord status.
 * InitializeLookingToPlay builds the Discord, Looking To Play and realtime presence services,
 * disposes two of them when the window closes and creates a one-shot cooldown timer.
 * UpdateLookingToPlayButtonState picks the first blocking reason and re-arms that timer while a
 * cooldown runs, and the send handler builds a request from the remembered combo choices.
 * SyncRealtimeModPresenceAsync pushes the selection and play state to the presence service, whose
 * count events are marshalled to the UI thread, applied only when they match
 * _selectedModRealtimeCountModId, and rendered by UpdateModPlayersLine.
 */
using Haruspis.Models;
using Haruspis.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis;

/// <summary>
/// MainWindow's part for Looking To Play, live players on the selected mod and the Discord status.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The three services are assigned in InitializeLookingToPlay and used by every handler here.
    /// </summary>
    private DiscordStatusService _discordService = null!;
    private SupabaseRealtimeModPresenceService _modPresenceService = null!;
    private LookingToPlayService _lookingToPlayService = null!;
    /// <summary>
    /// One-shot timer; it is started only from the cooldown branch of
    /// UpdateLookingToPlayButtonState.
    /// </summary>
    private DispatcherQueueTimer? _lookingToPlayCooldownTimer;
    /// <summary>
    /// Null means no count has arrived for the selected mod yet, which the players line shows as
    /// "Checking who is playing...".
    /// </summary>
    private int? _selectedModRealtimePlayerCount;
    private string? _selectedModRealtimeCountModId;
    private IReadOnlyList<ModPresencePlayerInfo> _selectedModRealtimePlayers = Array.Empty<ModPresencePlayerInfo>();
    /// <summary>
    /// Latest presence event, kept so a reselection can reuse it when no new event is raised.
    /// </summary>
    private ModPresenceCountChangedEventArgs? _lastModPresence;
    /// <summary>
    /// The chosen mode and team size persist across mod selections; null means the first entry of
    /// each list is used.
    /// </summary>
    private string? _lookingToPlayMode;
    private string? _lookingToPlayTeamSize;

    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeLookingToPlay()
    {
        // The Discord application id comes from configuration, and the saved enabled preference is
        // applied at once.
        _discordService = new DiscordStatusService(_configuration["Discord:ApplicationId"]);
        _discordService.ApplyPreferences(_preferences.DiscordStatusEnabled);
        // Preferences are passed as a lambda with SavePreferences, so the service reads the
        // current object and can persist it.
        _lookingToPlayService = new LookingToPlayService(_supabaseService, () => _preferences, SavePreferences, _httpClient);
        _modPresenceService = new SupabaseRealtimeModPresenceService(_supabaseOptions);
        _modPresenceService.PresenceCountChanged += ModPresenceService_PresenceCountChanged;
        // Only the Discord and presence services are disposed when the window closes.
        Closed += (_, _) =>
        {
            _discordService.Dispose();
            _modPresenceService.Dispose();
        };

        _lookingToPlayCooldownTimer = DispatcherQueue.CreateTimer();
        // Non-repeating: each tick calls UpdateLookingToPlayButtonState, which starts the timer
        // again while the cooldown lasts.
        _lookingToPlayCooldownTimer.IsRepeating = false;
        _lookingToPlayCooldownTimer.Tick += (_, _) => UpdateLookingToPlayButtonState();

        if (LibraryView != null)
        {
            LibraryView.LookingToPlayRequested += LibraryView_LookingToPlayRequested;
            LibraryView.LookingToPlaySelectionChanged += LibraryView_LookingToPlaySelectionChanged;
            LibraryView.LookingToPlayInfoRequested += LibraryView_LookingToPlayInfoRequested;
        }
    }

    private string? NormalizeRealtimeModId(string? modId) => SupabaseRealtimeModPresenceService.NormalizeModId(modId);

    private void ConfigureLookingToPlayCombos()
    {
        var modeCombo = GetControl<ComboBox>("LibraryLtpModeCombo");
        var teamCombo = GetControl<ComboBox>("LibraryLtpCompositionCombo");
        var mod = _selectedMod;
        // The mode list depends on the selected mod's game; a kept mode missing from that list
        // falls back to its first entry.
        var modes = mod != null && IsHaloWars1(mod) ? LookingToPlayService.HaloWars1GameModes : LookingToPlayService.HaloWars2GameModes;
        // The kept choice is read before ItemsSource changes, because that clears the selection.
        var mode = modes.Contains(_lookingToPlayMode) ? _lookingToPlayMode : modes[0];
        // Team sizes are one shared list, so the kept size is reused for either game.
        var teamSize = _lookingToPlayTeamSize ?? LookingToPlayService.TeamSizes[0];
        if (modeCombo != null)
        {
            modeCombo.ItemsSource = modes;
            modeCombo.SelectedItem = mode;
            modeCombo.IsEnabled = mod != null;
        }

        if (teamCombo != null)
        {
            teamCombo.ItemsSource = LookingToPlayService.TeamSizes;
            teamCombo.SelectedItem = teamSize;
            teamCombo.IsEnabled = mod != null;
        }

        // Stored back so a fallback choice is remembered as the current selection.
        _lookingToPlayMode = mode;
        _lookingToPlayTeamSize = teamSize;
    }

    private void LibraryView_LookingToPlaySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only string selections count; a cleared selection (null) leaves the kept choice
        // unchanged.
        if (sender is not ComboBox { SelectedItem: string choice } combo)
        {
            return;
        }

        // Any combo other than the mode combo sets the team size.
        if (combo.Name == "LibraryLtpModeCombo")
        {
            _lookingToPlayMode = choice;
        }
        else
        {
            _lookingToPlayTeamSize = choice;
        }
    }

    private void UpdateLookingToPlayButtonState()
    {
        var button = GetControl<Button>("LibraryLookingToPlayButton");
        var overlay = GetControl<Border>("LibraryLtpBlurOverlay");
        var chipText = GetControl<TextBlock>("LibraryLtpBlurChipText");
        var caption = GetControl<TextBlock>("LibraryLtpBlurCaption");
        var remaining = _lookingToPlayService.GetCooldownRemaining();
        // The timer is stopped up front so only the cooldown branch below re-arms it.
        _lookingToPlayCooldownTimer?.Stop();

        (string Chip, string Caption)? blocked = null;
        // The first matching reason wins, in the order offline, not signed in, banned, no mod,
        // cooldown; the button is enabled only when none applies.
        if (IsOfflineMode)
        {
            blocked = ("Offline", "Looking To Play needs the app online.");
        }
        else if (!_supabaseService.IsSignedIn)
        {
            blocked = ("Sign in", "Sign in with Discord in the Creator tab to use Looking To Play.");
        }
        else if (_supabaseService.CurrentProfile?.IsBanned == true)
        {
            blocked = ("Unavailable", "Your account cannot use Looking To Play.");
        }
        else if (_selectedMod == null)
        {
            blocked = ("No mod", "Select a mod to look for players.");
        }
        else if (remaining > TimeSpan.Zero)
        {
            blocked = ("Cooldown", $"You can send again in {LookingToPlayService.FormatRemaining(remaining)}.");
            // With 3 minutes 20 seconds left the interval is one minute; with 40 seconds left it
            // is 40 seconds.
            if (_lookingToPlayCooldownTimer != null)
            {
                // Ticks each minute (or when the cooldown ends) to refresh the time left.
                _lookingToPlayCooldownTimer.Interval = remaining < TimeSpan.FromMinutes(1) ? remaining : TimeSpan.FromMinutes(1);
                _lookingToPlayCooldownTimer.Start();
            }
        }

        if (button != null) button.IsEnabled = blocked == null;
        if (overlay != null) overlay.Visibility = blocked == null ? Visibility.Collapsed : Visibility.Visible;
        if (chipText != null) chipText.Text = blocked?.Chip ?? string.Empty;
        if (caption != null) caption.Text = blocked?.Caption ?? string.Empty;
    }

    private async void LibraryView_LookingToPlayRequested(object sender, RoutedEventArgs e)
    {
        var mod = _selectedMod;
        if (mod == null || IsOfflineMode)
        {
            return;
        }

        var button = GetControl<Button>("LibraryLookingToPlayButton");
        // Disabled while sending; UpdateLookingToPlayButtonState decides the state again once the
        // send ends.
        if (button != null) button.IsEnabled = false;
        var platform = ResolvePlatformSelection(mod);
        // Unset choices fall back to the first second-game mode and first team size, and a blank
        // platform is sent as "any platform".
        var request = new LookingToPlayRequest(
            mod.DisplayName,
            _lookingToPlayMode ?? LookingToPlayService.HaloWars2GameModes[0],
            _lookingToPlayTeamSize ?? LookingToPlayService.TeamSizes[0],
            string.IsNullOrWhiteSpace(platform) ? "any platform" : platform);
        LookingToPlayResult result;
        try
        {
            result = await _lookingToPlayService.SendAsync(request);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Looking To Play failed");
            // An exception becomes an unsent result, so it takes the same status, helper text and
            // dialog path as a refused send.
            result = new LookingToPlayResult(false, "Looking To Play failed: " + ex.Message);
        }

        SetStatus(result.Message);
        var helperText = GetControl<TextBlock>("LibraryLookingToPlayHelperText");
        if (helperText != null) helperText.Text = result.Message;
        UpdateLookingToPlayButtonState();
        if (!result.Sent)
        {
            // The dialog appears only when the message was not sent; a sent result shows just the
            // status and helper text.
            await ShowFriendlyDialogAsync("Looking To Play not sent", result.Message);
        }
    }

    private async void LibraryView_LookingToPlayInfoRequested(object sender, RoutedEventArgs e)
    {
        // The cooldown minutes are cast to int, so a fractional minute count is truncated.
        await ShowFriendlyDialogAsync(
            "Looking To Play",
            "Looking To Play tells the community's Discord that you want a game. When you press the button, "
            + "Haruspis sends one Discord webhook message that pings the matchmaking role and names your selected mod, "
            + "game mode, team size and platform (Steam or Microsoft Store). Nothing is sent at any other time.\n\n"
            + $"You need to be signed in, and you can send once every {(int)LookingToPlayService.Cooldown.TotalMinutes} minutes.");
    }

    /// <summary>
    /// A failed configuration load is only logged, and the button state is refreshed either way.
    /// </summary>
    private async Task LoadDiscordLtpConfigurationAsync()
    {
        if (!IsOfflineMode)
        {
            try
            {
                await _lookingToPlayService.LoadConfigurationAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Could not load the Looking To Play configuration");
            }
        }

        UpdateLookingToPlayButtonState();
    }

    private async Task SyncLookingToPlayCooldownFromServerAsync()
    {
        // The server cooldown is fetched only when online and signed in; the button state is
        // refreshed in every case.
        if (!IsOfflineMode && _supabaseService.IsSignedIn)
        {
            try
            {
                await _lookingToPlayService.SyncCooldownFromServerAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Could not sync the Looking To Play cooldown");
            }
        }

        UpdateLookingToPlayButtonState();
    }

    private async Task SyncRealtimeModPresenceAsync()
    {
        // Drawn first so the line reflects the new selection or offline state before the network
        // call.
        UpdateModPlayersLine();
        if (IsOfflineMode)
        {
            return;
        }

        try
        {
            // The playing mod id is sent only while a game runs, otherwise null.
            await _modPresenceService.UpdateAsync(
                _selectedMod?.Id,
                _isPlaying ? _activePlaySessionModId : null,
                _supabaseService.CurrentSession,
                _supabaseService.CurrentProfile,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not sync live players");
        }

        // Reselecting the mod already observed raises no new count, so the last one is used.
        if (_selectedModRealtimePlayerCount == null && _lastModPresence != null)
        {
            ApplyModPresence(_lastModPresence);
        }

        UpdateModPlayersLine();
    }

    private void ModPresenceService_PresenceCountChanged(object? sender, ModPresenceCountChangedEventArgs e)
    {
        // Count events are marshalled to the UI thread, where the latest one is stored before
        // being applied.
        DispatcherQueue.TryEnqueue(() =>
        {
            _lastModPresence = e;
            ApplyModPresence(e);
            UpdateModPlayersLine();
        });
    }

    private void ApplyModPresence(ModPresenceCountChangedEventArgs e)
    {
        // Events are dropped unless a mod id is being tracked and it equals the event's normalized
        // id, compared ordinally.
        if (_selectedModRealtimeCountModId == null
            || !string.Equals(NormalizeRealtimeModId(e.ModId), _selectedModRealtimeCountModId, StringComparison.Ordinal))
        {
            return;
        }

        _selectedModRealtimePlayerCount = e.Count;
        _selectedModRealtimePlayers = e.Players;
    }

    private void UpdateModPlayersLine()
    {
        var text = GetControl<TextBlock>("LibraryModPlayersText");
        var list = GetControl<ItemsControl>("LibraryModPlayersList");
        string line;
        IReadOnlyList<string> names = Array.Empty<string>();
        // The line takes the first matching case: no mod, offline, not signed in, no count yet,
        // then the count.
        if (_selectedMod == null)
        {
            line = string.Empty;
        }
        else if (IsOfflineMode)
        {
            line = "Live players are not shown in offline mode.";
        }
        else if (!_supabaseService.IsSignedIn)
        {
            line = "Sign in to see who is playing this mod.";
        }
        else if (_selectedModRealtimePlayerCount is not int count)
        {
            line = "Checking who is playing...";
        }
        else
        {
            line = $"{count} playing now";
            // Player names are listed only once a count is known; every other case clears the
            // list.
            names = _selectedModRealtimePlayers.Select(player => player.DisplayName).ToList();
        }

        if (text != null) text.Text = line;
        if (list != null) list.ItemsSource = names;
    }
}
