/*
 * Keeps one realtime websocket per signed-in session, joins one presence channel per mod id, and
 * reports how many players are on the observed mod. UpdateAsync is the entry point. Under a single
 * semaphore it stores the session, profile and the observed and tracked mod ids, connects, joins
 * and leaves topics to match, and tracks the user's own presence once that topic's join is
 * acknowledged. A background reader applies presence_state and presence_diff messages to per-topic
 * player and meta maps, and a heartbeat loop pings every 15 seconds; both take the same semaphore.
 * Count changes are built inside the lock and raised through PresenceCountChanged only after it is
 * released.
 */
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Haruspis.Models;

namespace Haruspis.Services;

/// <summary>
/// Methods whose names end in Locked expect the caller to already hold _sync. The public and loop
/// entry points acquire it, call the Locked helpers, release it, and only then raise events.
/// </summary>
public sealed class SupabaseRealtimeModPresenceService : IDisposable
{
    /// <summary>
    /// Topics are this prefix plus a normalized mod id, so " MyMod " becomes
    /// "realtime:mod-playing:mymod". ExtractModId strips the prefix again when building the track
    /// payload.
    /// </summary>
    private const string RealtimeTopicPrefix = "realtime:mod-playing:";

    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<SupabaseRealtimeModPresenceService>();

    /// <summary>
    /// A single-permit semaphore rather than a lock statement, because the guarded sections await
    /// network sends and C# forbids await inside lock. It is not reentrant, so code already holding
    /// it must not call a method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    private readonly SupabaseOptions _options;
    /// <summary>
    /// Per topic, maps presence key to the parsed player. The size of the inner dictionary is the
    /// player count reported for that topic.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ModPresencePlayerInfo>> _presencePlayersByTopic = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per topic, maps presence key to the raw meta elements, one per client. They are kept so a
    /// presence_diff can remove individual metas by phx_ref without dropping the whole key.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, List<JsonElement>>> _presenceMetasByTopic = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Topics this service has asked to be in on the current connection. Entries are added before
    /// the server replies and removed on leave or on a non-ok join reply.
    /// </summary>
    private readonly HashSet<string> _requestedTopics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Topics whose phx_join got an "ok" reply. Tracking is only sent to topics in this set.
    /// </summary>
    private readonly HashSet<string> _joinedTopics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Topics on which this client's own presence has been tracked and not yet untracked.
    /// </summary>
    private readonly HashSet<string> _trackedTopics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps the ref of each pending phx_join to its topic. HandleReplyLockedAsync consumes the
    /// entry when the matching phx_reply arrives.
    /// </summary>
    private readonly Dictionary<string, string> _joinRefs = new(StringComparer.OrdinalIgnoreCase);

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _connectionCts;
    private Task? _readerTask;
    private Task? _heartbeatTask;
    private SupabaseSession? _session;
    private SupabaseProfile? _profile;
    private string? _observedModId;
    private string? _trackedModId;
    /// <summary>
    /// Source of the envelope "ref" values. Disconnecting resets it to 0, so refs on each new
    /// connection start again at "1".
    /// </summary>
    private long _messageRef;
    private bool _disposed;

    /// <summary>
    /// Raised outside the lock. Handlers may therefore run on the UpdateAsync caller's thread or on
    /// the reader task's thread.
    /// </summary>
    public event EventHandler<ModPresenceCountChangedEventArgs>? PresenceCountChanged;

    public SupabaseRealtimeModPresenceService(SupabaseOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task UpdateAsync(
        string? observedModId,
        string? trackedModId,
        SupabaseSession? session,
        SupabaseProfile? profile,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedObserved = NormalizeModId(observedModId);
        var normalizedTracked = NormalizeModId(trackedModId);
        if (string.IsNullOrWhiteSpace(normalizedTracked))
        {
            normalizedTracked = null;
        }

        if (string.IsNullOrWhiteSpace(normalizedObserved))
        {
            normalizedObserved = null;
        }

        ModPresenceCountChangedEventArgs? countChanged = null;
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();

            var previousObserved = _observedModId;
            _session = session;
            _profile = profile;
            _observedModId = normalizedObserved;
            _trackedModId = normalizedTracked;

            // When the observed mod switches to a different non-null id, a zero-count event is
            // prepared so listeners clear the old list even if no presence arrives for the new
            // mod. A switch from "a" to null prepares nothing here.
            if (!string.Equals(previousObserved, _observedModId, StringComparison.OrdinalIgnoreCase)
                && _observedModId != null)
            {
                countChanged = new ModPresenceCountChangedEventArgs(
                    _observedModId,
                    0,
                    Array.Empty<ModPresencePlayerInfo>());
            }

            // Without both a user id and a non-blank access token, any connection is torn down.
            // The disconnect result, a zero count for the observed mod or null, replaces the
            // pending switch notice.
            if (!CanUseRealtime(_session))
            {
                countChanged = await DisconnectLockedAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await EnsureConnectedLockedAsync(cancellationToken).ConfigureAwait(false);
                var topicSyncChanged = await SyncTopicsLockedAsync(cancellationToken).ConfigureAwait(false);
                var trackedChanged = await SyncTrackedPresenceLockedAsync(cancellationToken).ConfigureAwait(false);

                // Precedence: a count from the observed topic's known players wins, then a zero
                // from leaving a topic, then the switch notice prepared above.
                countChanged = trackedChanged ?? topicSyncChanged ?? countChanged;
            }
        }
        finally
        {
            _sync.Release();
        }

        // Publishing after Release lets a handler call UpdateAsync again. While the semaphore is
        // still held, such a call would wait on it forever.
        if (countChanged != null)
        {
            PublishCountChanged(countChanged);
        }
    }

    /// <summary>
    /// Blocks synchronously on the locked disconnect. _disposed is set first, so an UpdateAsync
    /// that acquires the lock afterwards throws ObjectDisposedException instead of reconnecting.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            DisconnectAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Error while disposing realtime mod presence service");
        }
        finally
        {
            // The semaphore is disposed even when the disconnect threw.
            _sync.Dispose();
        }
    }

    private async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DisconnectLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Returns at once while the current socket is open. Otherwise it tears down any stale socket,
    /// which also empties every topic set, so the following SyncTopicsLockedAsync rejoins every
    /// desired topic on the new socket.
    /// </summary>
    private async Task EnsureConnectedLockedAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (_socket is { State: WebSocketState.Open })
        {
            return;
        }

        await DisconnectLockedAsync(cancellationToken).ConfigureAwait(false);

        var socket = new ClientWebSocket();
        var endpoint = BuildRealtimeSocketUri();
        try
        {
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        // Linked to the caller's token, so cancelling the token of the UpdateAsync call that
        // opened the connection also stops both loops.
        _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loops capture the local socket and token rather than the fields, so each loop can
        // tell whether it still owns the connection.
        var connectionToken = _connectionCts.Token;
        // Neither task is awaited. Each loop handles its own end and reports a dead connection
        // through HandleSocketClosedAsync.
        _readerTask = Task.Run(() => ReaderLoopAsync(socket, connectionToken));
        _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(socket, connectionToken));

        Logger.Information("Connected to Supabase realtime websocket ({Endpoint})", endpoint);
    }

    /// <summary>
    /// Reconciles requested topics with the desired set: it leaves topics no longer wanted, then
    /// joins missing ones. With observed "a", tracked "b" and requested {a, c}, it leaves c and
    /// joins b. Equal observed and tracked ids yield one topic.
    /// </summary>
    private async Task<ModPresenceCountChangedEventArgs?> SyncTopicsLockedAsync(CancellationToken cancellationToken)
    {
        var desiredTopics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_observedModId != null)
        {
            desiredTopics.Add(BuildTopic(_observedModId));
        }

        if (_trackedModId != null)
        {
            desiredTopics.Add(BuildTopic(_trackedModId));
        }

        ModPresenceCountChangedEventArgs? removedObservedCount = null;
        var topicsToLeave = _requestedTopics
            .Where(topic => !desiredTopics.Contains(topic))
            .ToList();

        foreach (var topic in topicsToLeave)
        {
            await LeaveTopicLockedAsync(topic, cancellationToken).ConfigureAwait(false);
            _requestedTopics.Remove(topic);
            if (TopicBelongsToObservedMod(topic))
            {
                removedObservedCount = BuildCountChangedForObservedLocked(0);
            }
        }

        var topicsToJoin = desiredTopics
            .Where(topic => !_requestedTopics.Contains(topic))
            .ToList();

        foreach (var topic in topicsToJoin)
        {
            // The topic counts as requested as soon as the join is sent. A rejecting reply removes
            // it again, so the next UpdateAsync retries the join.
            await JoinTopicLockedAsync(topic, cancellationToken).ConfigureAwait(false);
            _requestedTopics.Add(topic);
        }

        return removedObservedCount;
    }

    /// <summary>
    /// Untracks every tracked topic other than the desired one, then tracks the desired topic only
    /// if its join is already acknowledged. An unacknowledged join is tracked later by
    /// HandleReplyLockedAsync. It returns the observed topic's current count only when a presence
    /// snapshot for it exists.
    /// </summary>
    private async Task<ModPresenceCountChangedEventArgs?> SyncTrackedPresenceLockedAsync(CancellationToken cancellationToken)
    {
        var desiredTrackTopic = _trackedModId == null ? null : BuildTopic(_trackedModId);

        foreach (var topic in _trackedTopics
                     .Where(topic => !string.Equals(topic, desiredTrackTopic, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            await UntrackLockedAsync(topic, cancellationToken).ConfigureAwait(false);
            _trackedTopics.Remove(topic);
        }

        if (desiredTrackTopic != null
            && _joinedTopics.Contains(desiredTrackTopic)
            && !_trackedTopics.Contains(desiredTrackTopic))
        {
            await TrackLockedAsync(desiredTrackTopic, cancellationToken).ConfigureAwait(false);
            _trackedTopics.Add(desiredTrackTopic);
        }

        if (_observedModId == null)
        {
            return null;
        }

        var observedTopic = BuildTopic(_observedModId);
        if (_presencePlayersByTopic.TryGetValue(observedTopic, out var observedPlayers))
        {
            return BuildCountChangedForObservedLocked(observedPlayers.Count);
        }

        return null;
    }

    private async Task JoinTopicLockedAsync(string topic, CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open } || !CanUseRealtime(_session))
        {
            return;
        }

        // The user id in "D" format (hyphenated groups of 8-4-4-4-12 hex digits) is the presence
        // key. Every client of one user therefore lands under one key and counts as one player.
        var presenceKey = _session!.UserId!.Value.ToString("D");
        // The join config turns off broadcast acks and self-echo, keys presence by user, uses a
        // public channel, subscribes to no database changes, and carries the session's access
        // token.
        var payload = new Dictionary<string, object?>
        {
            ["config"] = new Dictionary<string, object?>
            {
                ["broadcast"] = new Dictionary<string, object?>
                {
                    ["ack"] = false,
                    ["self"] = false
                },
                ["presence"] = new Dictionary<string, object?>
                {
                    ["key"] = presenceKey
                },
                ["private"] = false,
                ["postgres_changes"] = Array.Empty<object?>()
            },
            ["access_token"] = _session.AccessToken
        };

        var reference = await SendEventLockedAsync(topic, "phx_join", payload, cancellationToken).ConfigureAwait(false);
        // A ref is recorded only when the message was actually sent. SendEventLockedAsync returns
        // null when the socket is not open.
        if (!string.IsNullOrWhiteSpace(reference))
        {
            _joinRefs[reference] = topic;
        }
    }

    /// <summary>
    /// Untracks first while the topic is still joined, then drops all local state for the topic.
    /// Removing its pending join refs means a late join reply can no longer mark the topic joined.
    /// </summary>
    private async Task LeaveTopicLockedAsync(string topic, CancellationToken cancellationToken)
    {
        if (_trackedTopics.Contains(topic))
        {
            await UntrackLockedAsync(topic, cancellationToken).ConfigureAwait(false);
            _trackedTopics.Remove(topic);
        }

        _presencePlayersByTopic.Remove(topic);
        _presenceMetasByTopic.Remove(topic);
        _joinedTopics.Remove(topic);

        foreach (var key in _joinRefs
                     .Where(entry => string.Equals(entry.Value, topic, StringComparison.OrdinalIgnoreCase))
                     .Select(entry => entry.Key)
                     .ToList())
        {
            _joinRefs.Remove(key);
        }

        var socket = _socket;
        if (socket is { State: WebSocketState.Open })
        {
            // phx_leave goes out only on an open socket. The local state above is cleared either
            // way.
            await SendEventLockedAsync(topic, "phx_leave", new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends this client's presence meta. These are the fields ParsePresencePlayer reads back on
    /// every client. The display name falls back from display name to username to "A player".
    /// started_at is written in round-trip "O" format in UTC.
    /// </summary>
    private async Task TrackLockedAsync(string topic, CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open } || !CanUseRealtime(_session))
        {
            return;
        }

        // Topics reaching here come from BuildTopic. A topic without the prefix would yield an
        // empty mod id.
        var modId = ExtractModId(topic);

        var payload = new Dictionary<string, object?>
        {
            ["event"] = "track",
            ["payload"] = new Dictionary<string, object?>
            {
                ["user_id"] = _session!.UserId!.Value.ToString("D"),
                ["mod_id"] = modId,
                ["display_name"] = _profile?.DisplayName ?? _profile?.Username ?? "A player",
                ["avatar_url"] = _profile?.AvatarUrl,
                ["started_at"] = DateTimeOffset.UtcNow.ToString("O")
            }
        };

        await SendEventLockedAsync(topic, "presence", payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike tracking, this needs no session, only an open socket.
    /// </summary>
    private async Task UntrackLockedAsync(string topic, CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            return;
        }

        var payload = new Dictionary<string, object?>
        {
            ["event"] = "untrack",
            ["payload"] = new Dictionary<string, object?>()
        };

        await SendEventLockedAsync(topic, "presence", payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the payload in a {topic, event, payload, ref} envelope whose ref is the next counter
    /// value as a decimal string. It returns that ref, or null without sending anything when the
    /// socket is not open.
    /// </summary>
    private async Task<string?> SendEventLockedAsync(
        string topic,
        string eventName,
        object? payload,
        CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            return null;
        }

        var reference = Interlocked.Increment(ref _messageRef).ToString();
        var envelope = new Dictionary<string, object?>
        {
            ["topic"] = topic,
            ["event"] = eventName,
            ["payload"] = payload,
            ["ref"] = reference
        };

        var json = JsonSerializer.Serialize(envelope);
        var data = Encoding.UTF8.GetBytes(json);
        // Each message goes out as one complete text frame, so endOfMessage is true.
        await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancellationToken)
            .ConfigureAwait(false);
        return reference;
    }

    /// <summary>
    /// Reassembles each possibly fragmented websocket message into one string and hands every
    /// non-empty message to HandleIncomingMessageAsync. The loop ends on a Close frame, on
    /// cancellation or on any error, and the finally block then reports the closed socket. That
    /// report disconnects only if this socket is still the current one.
    /// </summary>
    private async Task ReaderLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Messages longer than 16 KiB arrive over several receives and are concatenated in
        // builder.
        var buffer = new byte[16 * 1024];
        var builder = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();

        try
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                builder.Clear();
                // The decoder is reset per message so leftover bytes from one message cannot leak
                // into the next.
                decoder.Reset();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    if (result.Count > 0)
                    {
                        // The decoder keeps the bytes of a character that straddles a 16 KiB
                        // boundary until the next frame completes it.
                        var chars = new char[decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                        builder.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                    }
                }
                while (!result.EndOfMessage);

                if (builder.Length == 0)
                {
                    continue;
                }

                await HandleIncomingMessageAsync(socket, builder.ToString(), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Supabase realtime reader loop failed");
        }
        finally
        {
            await HandleSocketClosedAsync(socket, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every 15 seconds, sends a "heartbeat" event on the "phoenix" topic. It takes the semaphore
    /// so this send never overlaps another send, since ClientWebSocket allows only one send in
    /// progress at a time.
    /// </summary>
    private async Task HeartbeatLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    // Stops once the connection has been replaced or closed, so an old loop never
                    // pings over a newer socket.
                    if (!ReferenceEquals(_socket, socket) || socket.State != WebSocketState.Open)
                    {
                        return;
                    }

                    await SendEventLockedAsync("phoenix", "heartbeat", new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _sync.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only real failures, not cancellation, tear the connection down from here.
            Logger.Warning(ex, "Supabase realtime heartbeat loop failed");
            await HandleSocketClosedAsync(socket, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles one incoming message under the lock and ignores it if its socket is no longer
    /// current. Invalid JSON makes JsonDocument.Parse throw, and the reader loop then logs the
    /// error and disconnects. Events other than the three below are ignored.
    /// </summary>
    private async Task HandleIncomingMessageAsync(ClientWebSocket socket, string message, CancellationToken cancellationToken)
    {
        ModPresenceCountChangedEventArgs? countChanged = null;
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(_socket, socket))
            {
                return;
            }

            using var document = JsonDocument.Parse(message);
            if (!document.RootElement.TryGetProperty("event", out var eventElement))
            {
                return;
            }

            var eventName = eventElement.GetString();
            var topic = GetOptionalString(document.RootElement, "topic");

            switch (eventName)
            {
                case "phx_reply":
                    await HandleReplyLockedAsync(document.RootElement, cancellationToken).ConfigureAwait(false);
                    break;
                case "presence_state":
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        countChanged = ApplyPresenceStateLocked(topic, document.RootElement);
                    }
                    break;
                case "presence_diff":
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        countChanged = ApplyPresenceDiffLocked(topic, document.RootElement);
                    }
                    break;
            }
        }
        finally
        {
            _sync.Release();
        }

        if (countChanged != null)
        {
            PublishCountChanged(countChanged);
        }
    }

    /// <summary>
    /// Matches a reply to a pending join by its ref. Heartbeat, leave and presence replies carry
    /// refs not in _joinRefs and are ignored. The ref is consumed before the status check, so a
    /// reply without a status still ends the wait. "ok" marks the topic joined and tracks it if it
    /// is the desired tracked topic.
    /// </summary>
    private async Task HandleReplyLockedAsync(JsonElement root, CancellationToken cancellationToken)
    {
        var reference = GetOptionalString(root, "ref");
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }

        if (!_joinRefs.Remove(reference, out var topic))
        {
            return;
        }

        if (!TryGetReplyStatus(root, out var status))
        {
            return;
        }

        if (string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            _joinedTopics.Add(topic);
            var desiredTrackTopic = _trackedModId == null ? null : BuildTopic(_trackedModId);
            if (!string.IsNullOrWhiteSpace(desiredTrackTopic)
                && string.Equals(topic, desiredTrackTopic, StringComparison.OrdinalIgnoreCase)
                && !_trackedTopics.Contains(topic))
            {
                await TrackLockedAsync(topic, cancellationToken).ConfigureAwait(false);
                _trackedTopics.Add(topic);
            }

            return;
        }

        // Any status other than "ok" forgets the topic entirely, so the next SyncTopicsLockedAsync
        // sends a fresh join.
        _requestedTopics.Remove(topic);
        _joinedTopics.Remove(topic);
    }

    /// <summary>
    /// A presence_state message is a full snapshot, so it replaces both maps for the topic. When
    /// keys differ only in case, the last one wins in both maps.
    /// </summary>
    private ModPresenceCountChangedEventArgs? ApplyPresenceStateLocked(string topic, JsonElement root)
    {
        if (!root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        _presencePlayersByTopic[topic] = ParsePresencePlayers(payload);
        _presenceMetasByTopic[topic] = payload.EnumerateObject()
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => Metas(g.Last().Value), StringComparer.OrdinalIgnoreCase);

        if (!TopicBelongsToObservedMod(topic))
        {
            return null;
        }

        return BuildCountChangedForObservedLocked(_presencePlayersByTopic[topic].Count);
    }

    /// <summary>
    /// Applies incremental joins and leaves. It creates empty maps when a diff arrives before any
    /// snapshot for the topic.
    /// </summary>
    private ModPresenceCountChangedEventArgs? ApplyPresenceDiffLocked(string topic, JsonElement root)
    {
        if (!root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!_presencePlayersByTopic.TryGetValue(topic, out var players))
        {
            players = new Dictionary<string, ModPresencePlayerInfo>(StringComparer.OrdinalIgnoreCase);
            _presencePlayersByTopic[topic] = players;
        }

        if (!_presenceMetasByTopic.TryGetValue(topic, out var metasByKey))
        {
            metasByKey = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
            _presenceMetasByTopic[topic] = metasByKey;
        }

        // A key holds one meta per client. Joins add metas before leaves take theirs away by
        // phx_ref, so a key is removed only when its last meta leaves, and a re-track that joins
        // and leaves one key in a single diff keeps it.
        if (payload.TryGetProperty("joins", out var joins) && joins.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in joins.EnumerateObject())
            {
                if (!string.IsNullOrWhiteSpace(property.Name))
                {
                    // Appends the joining metas to any already stored for the key, then re-parses
                    // the player from the combined list. A key holding [r1] that joins [r2]
                    // becomes [r1, r2].
                    metasByKey[property.Name] = [.. metasByKey.GetValueOrDefault(property.Name) ?? [], .. Metas(property.Value)];
                    players[property.Name] = ParsePresencePlayer(property.Name, WithMetas(metasByKey[property.Name]));
                }
            }
        }

        if (payload.TryGetProperty("leaves", out var leaves) && leaves.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in leaves.EnumerateObject())
            {
                if (!string.IsNullOrWhiteSpace(property.Name))
                {
                    // Leaving metas are matched by phx_ref text. A missing phx_ref reads as null,
                    // so a leaving meta without one removes every stored meta that also lacks one.
                    // Continuing the example, leaving [r1] leaves [r2], and the player stays.
                    var leftRefs = Metas(property.Value).Select(m => GetOptionalString(m, "phx_ref")).ToHashSet();
                    var remaining = (metasByKey.GetValueOrDefault(property.Name) ?? []).Where(m => !leftRefs.Contains(GetOptionalString(m, "phx_ref"))).ToList();
                    // A leave for a key with no stored metas also lands here and simply removes
                    // nothing.
                    if (remaining.Count == 0)
                    {
                        players.Remove(property.Name);
                        metasByKey.Remove(property.Name);
                    }
                    else
                    {
                        metasByKey[property.Name] = remaining;
                        players[property.Name] = ParsePresencePlayer(property.Name, WithMetas(remaining));
                    }
                }
            }
        }

        if (!TopicBelongsToObservedMod(topic))
        {
            return null;
        }

        return BuildCountChangedForObservedLocked(players.Count);
    }

    /// <summary>
    /// Builds one player per non-blank presence key from a snapshot payload. Keys made only of
    /// whitespace are skipped.
    /// </summary>
    private static Dictionary<string, ModPresencePlayerInfo> ParsePresencePlayers(JsonElement payload)
    {
        var players = new Dictionary<string, ModPresencePlayerInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in payload.EnumerateObject())
        {
            if (!string.IsNullOrWhiteSpace(property.Name))
            {
                players[property.Name] = ParsePresencePlayer(property.Name, property.Value);
            }
        }

        return players;
    }

    /// <summary>
    /// Each meta is cloned so it stays valid after the JsonDocument is disposed at the end of
    /// HandleIncomingMessageAsync. A state that is not an object, or that lacks a "metas" array,
    /// gives an empty list.
    /// </summary>
    private static List<JsonElement> Metas(JsonElement stateElement) =>
        stateElement.ValueKind == JsonValueKind.Object && stateElement.TryGetProperty("metas", out var metas) && metas.ValueKind == JsonValueKind.Array
            ? metas.EnumerateArray().Select(meta => meta.Clone()).ToList()
            : [];

    /// <summary>
    /// Wraps stored metas back into the {"metas": [...]} shape that ParsePresencePlayer reads from
    /// snapshots.
    /// </summary>
    private static JsonElement WithMetas(List<JsonElement> metas) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, List<JsonElement>> { ["metas"] = metas });

    /// <summary>
    /// Starts with the key as both user id and name. Later metas overwrite earlier ones with any
    /// non-blank user id, name or avatar, so the last client's values win. started_at keeps the
    /// earliest parseable time: metas at 10:05 and 10:00 give 10:00.
    /// </summary>
    private static ModPresencePlayerInfo ParsePresencePlayer(string presenceKey, JsonElement stateElement)
    {
        var userId = presenceKey;
        var displayName = presenceKey;
        string? avatarUrl = null;
        DateTimeOffset? startedAt = null;

        if (stateElement.ValueKind == JsonValueKind.Object
            && stateElement.TryGetProperty("metas", out var metas)
            && metas.ValueKind == JsonValueKind.Array)
        {
            foreach (var meta in metas.EnumerateArray())
            {
                var parsedUserId = GetOptionalString(meta, "user_id");
                if (!string.IsNullOrWhiteSpace(parsedUserId))
                {
                    userId = parsedUserId;
                }

                var parsedDisplayName = GetOptionalString(meta, "display_name");
                if (!string.IsNullOrWhiteSpace(parsedDisplayName))
                {
                    displayName = parsedDisplayName;
                }

                var parsedAvatar = GetOptionalString(meta, "avatar_url");
                if (!string.IsNullOrWhiteSpace(parsedAvatar))
                {
                    avatarUrl = parsedAvatar;
                }

                var parsedStartedAt = GetOptionalString(meta, "started_at");
                if (!string.IsNullOrWhiteSpace(parsedStartedAt)
                    && DateTimeOffset.TryParse(parsedStartedAt, out var parsedStartedAtValue))
                {
                    if (startedAt == null || parsedStartedAtValue < startedAt.Value)
                    {
                        startedAt = parsedStartedAtValue;
                    }
                }
            }
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = userId;
        }

        return new ModPresencePlayerInfo(presenceKey, userId, displayName, avatarUrl, startedAt);
    }

    /// <summary>
    /// Called by a loop when its connection ends. A newer socket is left alone because the
    /// ReferenceEquals check fails.
    /// </summary>
    private async Task HandleSocketClosedAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        ModPresenceCountChangedEventArgs? countChanged = null;
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(_socket, socket))
            {
                return;
            }

            countChanged = await DisconnectLockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sync.Release();
        }

        if (countChanged != null)
        {
            PublishCountChanged(countChanged);
        }
    }

    /// <summary>
    /// Detaches and clears all connection and topic state before closing, so the next connect
    /// starts from an empty slate and rejoins everything. The loops see their token cancelled.
    /// Close errors are swallowed and the socket is disposed either way. It returns a zero count
    /// for the observed mod, or null when none is observed.
    /// </summary>
    private async Task<ModPresenceCountChangedEventArgs?> DisconnectLockedAsync(CancellationToken cancellationToken)
    {
        var socket = _socket;
        var connectionCts = _connectionCts;

        _socket = null;
        _connectionCts = null;
        _readerTask = null;
        _heartbeatTask = null;
        _messageRef = 0;
        _trackedTopics.Clear();
        _joinedTopics.Clear();
        _requestedTopics.Clear();
        _joinRefs.Clear();
        _presencePlayersByTopic.Clear();
        _presenceMetasByTopic.Clear();

        connectionCts?.Cancel();
        connectionCts?.Dispose();

        if (socket != null)
        {
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "disconnect", cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch
            {
            }
            finally
            {
                socket.Dispose();
            }
        }

        return _observedModId == null
            ? null
            : new ModPresenceCountChangedEventArgs(_observedModId, 0, Array.Empty<ModPresencePlayerInfo>());
    }

    /// <summary>
    /// The count is passed in separately, and the player list is read from the observed topic.
    /// Players sort by started_at ascending with missing times last, then by name ignoring case.
    /// Bob at 10:00, Amy with no time and Cid at 09:00 order as Cid, Bob, Amy.
    /// </summary>
    private ModPresenceCountChangedEventArgs? BuildCountChangedForObservedLocked(int count)
    {
        if (_observedModId == null)
        {
            return null;
        }

        var observedTopic = BuildTopic(_observedModId);
        var players = _presencePlayersByTopic.TryGetValue(observedTopic, out var byPresenceKey)
            ? byPresenceKey.Values
                .OrderBy(player => player.StartedAt ?? DateTimeOffset.MaxValue)
                .ThenBy(player => player.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : new List<ModPresencePlayerInfo>();

        return new ModPresenceCountChangedEventArgs(_observedModId, count, players);
    }

    private bool TopicBelongsToObservedMod(string topic)
    {
        return _observedModId != null
            && string.Equals(topic, BuildTopic(_observedModId), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when payload.status exists and is a non-blank JSON string.
    /// </summary>
    private static bool TryGetReplyStatus(JsonElement root, out string? status)
    {
        status = null;
        if (!root.TryGetProperty("payload", out var payload)
            || payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!payload.TryGetProperty("status", out var statusElement)
            || statusElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        status = statusElement.GetString();
        return !string.IsNullOrWhiteSpace(status);
    }

    /// <summary>
    /// Missing properties give null. Non-string values come back as their JSON text, so a numeric
    /// ref 5 reads as "5" and still matches a stored string ref.
    /// </summary>
    private static string? GetOptionalString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : element.ToString();
    }

    /// <summary>
    /// Keeps host and port from the configured URL. It maps https to wss and any other scheme to
    /// ws, replaces the path, and sets the query to the escaped anon key plus vsn=1.0.0. A blank
    /// URL falls back to the built-in default.
    /// </summary>
    private Uri BuildRealtimeSocketUri()
    {
        var sourceUrl = string.IsNullOrWhiteSpace(_options.Url)
            ? "https://presence-backend.example"
            : _options.Url;

        var uri = new Uri(sourceUrl);
        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = "/realtime/v1/websocket",
            Query = $"apikey={Uri.EscapeDataString(_options.AnonKey)}&vsn=1.0.0"
        };

        return builder.Uri;
    }

    private static string BuildTopic(string modId)
    {
        return RealtimeTopicPrefix + modId;
    }

    private static string ExtractModId(string topic)
    {
        if (string.IsNullOrWhiteSpace(topic) || !topic.StartsWith(RealtimeTopicPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return topic[RealtimeTopicPrefix.Length..];
    }

    /// <summary>
    /// Trims and lowercases with invariant culture, so topic names match across clients regardless
    /// of case or padding. Null or whitespace gives null.
    /// </summary>
    internal static string? NormalizeModId(string? modId)
    {
        if (string.IsNullOrWhiteSpace(modId))
        {
            return null;
        }

        return modId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Realtime needs both a user id, for the presence key, and a non-blank access token, for the
    /// join.
    /// </summary>
    private static bool CanUseRealtime(SupabaseSession? session)
    {
        return session?.UserId is not null && !string.IsNullOrWhiteSpace(session.AccessToken);
    }

    private void PublishCountChanged(ModPresenceCountChangedEventArgs args)
    {
        // The null-conditional call does nothing when no handler is subscribed.
        PresenceCountChanged?.Invoke(this, args);
    }

    /// <summary>
    /// Callers invoke this only while holding _sync, so disposal during an UpdateAsync is noticed
    /// at its next locked step.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SupabaseRealtimeModPresenceService));
        }
    }
}
