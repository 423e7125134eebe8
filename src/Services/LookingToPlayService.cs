/*
 * Builds the Looking To Play message and posts it to a Discord webhook whose address and role come
 * from the backend, with a 30-minute cooldown. The last send time lives in the preferences,
 * reached through the getPreferences and savePreferences delegates, and is mirrored on the user's
 * backend profile; SyncCooldownFromServerAsync pulls it back in. SendAsync checks the cooldown,
 * loads the configuration on first use, posts, and records the time only after Discord accepts the
 * message.
 */
using System.Net.Http.Json;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

public sealed record LookingToPlayRequest(string ModName, string GameMode, string TeamSize, string Platform);

/// <summary>
/// Sent is false for a cooldown, a missing webhook, a refused post or an unreachable server;
/// Message is text for the user in every case.
/// </summary>
public sealed record LookingToPlayResult(bool Sent, string Message);

/// <summary>
/// Sends the Looking To Play message to the community's Discord webhook, at most once per
/// cooldown; the last send time is kept in the preferences and on the backend.
/// </summary>
public sealed class LookingToPlayService
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Choices offered for game mode and team size; SendAsync does not check a request against them
    /// and puts the request's values into the text as given.
    /// </summary>
    public static readonly IReadOnlyList<string> HaloWars1GameModes = ["Skirmish", "Deathmatch", "Keep Away", "Tug of War"];
    public static readonly IReadOnlyList<string> HaloWars2GameModes = ["Skirmish", "Deathmatch", "Domination", "Strongholds", "Blitz"];
    public static readonly IReadOnlyList<string> TeamSizes = ["1v1", "2v2", "3v3"];

    private static readonly ILogger Logger = Log.ForContext<LookingToPlayService>();

    private readonly ISupabaseService _supabaseService;
    private readonly Func<Preferences> _getPreferences;
    private readonly Action _savePreferences;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Cached after the first successful load; it stays null when the backend has no usable row,
    /// and is then fetched again on the next send.
    /// </summary>
    private DiscordLtpConfiguration? _configuration;

    public LookingToPlayService(
        ISupabaseService supabaseService,
        Func<Preferences> getPreferences,
        Action savePreferences,
        HttpClient httpClient)
    {
        _supabaseService = supabaseService;
        _getPreferences = getPreferences;
        _savePreferences = savePreferences;
        _httpClient = httpClient;
    }

    public async Task LoadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        _configuration = await _supabaseService.GetDiscordLtpConfigurationAsync(cancellationToken);
    }

    /// <summary>
    /// Example: a send 10 minutes ago gives 20 minutes; never sent, or sent more than 30 minutes
    /// ago, gives zero, never a negative span.
    /// </summary>
    public TimeSpan GetCooldownRemaining()
    {
        var last = _getPreferences().LastLookingToPlaySentAtUtc;
        var remaining = last.HasValue ? last.Value + Cooldown - DateTimeOffset.UtcNow : TimeSpan.Zero;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Keeps the later of the local and the backend's last send time.
    /// </summary>
    public async Task SyncCooldownFromServerAsync(CancellationToken cancellationToken = default)
    {
        var server = await _supabaseService.GetLastLookingToPlaySentAtAsync(cancellationToken);
        var preferences = _getPreferences();
        // Only a later server time is taken, so a local send not yet stored on the backend is
        // never moved back to an older time.
        if (server.HasValue && (!preferences.LastLookingToPlaySentAtUtc.HasValue || server > preferences.LastLookingToPlaySentAtUtc))
        {
            preferences.LastLookingToPlaySentAtUtc = server;
            _savePreferences();
        }
    }

    public async Task<LookingToPlayResult> SendAsync(LookingToPlayRequest request, CancellationToken cancellationToken = default)
    {
        var remaining = GetCooldownRemaining();
        if (remaining > TimeSpan.Zero)
        {
            return new LookingToPlayResult(false, $"Looking To Play is on cooldown: try again in {FormatRemaining(remaining)}.");
        }

        if (_configuration == null)
        {
            await LoadConfigurationAsync(cancellationToken);
        }

        var configuration = _configuration;
        if (configuration == null || string.IsNullOrWhiteSpace(configuration.WebhookUrl))
        {
            return new LookingToPlayResult(false, "No Looking To Play webhook is configured.");
        }

        // A blank role id means no ping; otherwise the <@&id> prefix in the text mentions that
        // role.
        var roleId = string.IsNullOrWhiteSpace(configuration.RoleId) ? null : configuration.RoleId.Trim();
        var content = $"{(roleId == null ? string.Empty : $"<@&{roleId}> ")}Looking to play **{request.ModName}**: {request.GameMode}, {request.TeamSize} on {request.Platform}.";
        // An empty parse list keeps Discord from acting on any mention written in the text itself,
        // such as one inside a mod name, while roles allows only the configured role to ping.
        var payload = new
        {
            content,
            allowed_mentions = new { parse = Array.Empty<string>(), roles = roleId == null ? Array.Empty<string>() : new[] { roleId } },
        };

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(configuration.WebhookUrl, payload, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning("Looking To Play webhook answered {Status}", (int)response.StatusCode);
                return new LookingToPlayResult(false, $"Discord refused the message ({(int)response.StatusCode}).");
            }
        }
        catch (HttpRequestException ex)
        {
            Logger.Warning(ex, "Looking To Play webhook could not be reached");
            return new LookingToPlayResult(false, "Discord could not be reached: " + ex.Message);
        }

        // The time is saved locally first, so the cooldown holds even when the backend write
        // fails; that failure is only logged and the result still counts as sent.
        var sentAt = DateTimeOffset.UtcNow;
        _getPreferences().LastLookingToPlaySentAtUtc = sentAt;
        _savePreferences();
        try
        {
            await _supabaseService.SetLastLookingToPlaySentAtAsync(sentAt, cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not store the Looking To Play send time on the backend");
        }

        return new LookingToPlayResult(true, "Looking To Play sent to Discord.");
    }

    /// <summary>
    /// Rounds up to whole minutes: 29 minutes 10 seconds gives "30 minutes", 20 seconds gives "1
    /// minute".
    /// </summary>
    public static string FormatRemaining(TimeSpan remaining)
    {
        var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
        return minutes == 1 ? "1 minute" : $"{minutes} minutes";
    }
}
