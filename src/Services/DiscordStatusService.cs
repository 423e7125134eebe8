/*
 * Keeps one optional Discord RPC client and the presence to show, so a status can be set before
 * the client exists or while it is off. ApplyPreferences starts or stops the client, SetPlaying
 * and ClearPlaying change the stored presence and push it to a running client, and Dispose stops
 * everything. Errors from starting, setting and stopping are logged rather than thrown.
 */
using DiscordRPC;
using Haruspis.Models;
using Serilog;

namespace Haruspis.Services;

/// <summary>
/// Shows the mod being played as the user's Discord status through the Discord desktop client.
/// Without the client or an application id it logs and does nothing.
/// </summary>
public sealed class DiscordStatusService : IDisposable
{
    private static readonly ILogger Logger = Log.ForContext<DiscordStatusService>();

    private readonly string? _applicationId;
    private DiscordRpcClient? _client;
    /// <summary>
    /// The last presence asked for, kept even with no client so that a client started later can
    /// show it; null means nothing is being played.
    /// </summary>
    private RichPresence? _presence;

    public DiscordStatusService(string? applicationId)
    {
        _applicationId = applicationId;
    }

    /// <summary>
    /// A second enabled call while a client runs does nothing, and a failed start stops the
    /// half-made client, so the next enabled call tries again from scratch.
    /// </summary>
    public void ApplyPreferences(bool enabled)
    {
        if (!enabled)
        {
            StopClient();
            return;
        }

        if (_client != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_applicationId))
        {
            Logger.Information("Discord status is enabled but no Discord:ApplicationId is configured");
            return;
        }

        try
        {
            _client = new DiscordRpcClient(_applicationId);
            _client.OnConnectionFailed += (_, args) => Logger.Debug("Discord client not reachable on pipe {Pipe}", args.FailedPipe);
            _client.Initialize();
            if (_presence != null)
            {
                _client.SetPresence(_presence);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Discord status could not start");
            StopClient();
        }
    }

    /// <summary>
    /// The presence is stored before it is pushed, so with no client yet it waits for
    /// ApplyPreferences; the start time is sent as UTC.
    /// </summary>
    public void SetPlaying(ModEntry mod, DateTimeOffset start)
    {
        try
        {
            _presence = new RichPresence
            {
                Details = "Playing " + mod.DisplayName,
                State = mod.Game,
                Timestamps = new Timestamps { Start = start.UtcDateTime },
            };
            _client?.SetPresence(_presence);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Discord status could not be set");
        }
    }

    public void ClearPlaying()
    {
        _presence = null;
        _client?.ClearPresence();
    }

    public void Dispose()
    {
        _presence = null;
        StopClient();
    }

    /// <summary>
    /// Clears the presence before disposing the client, and sets _client to null even when either
    /// call throws, so a later enabled ApplyPreferences builds a new client.
    /// </summary>
    private void StopClient()
    {
        if (_client == null)
        {
            return;
        }

        try
        {
            _client.ClearPresence();
            _client.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Error while stopping the Discord status");
        }

        _client = null;
    }
}
