// Stand-in for the app's Supabase project (an outside server): PostgREST under /rest/v1 (tables,
// the workshop_mod_cards and mods_with_latest_release views, RPCs), Auth under /auth/v1 (Discord
// sign-in with PKCE consents at once as the stand-in user chosen by StandIn:User or SignInAs; the
// Discord login itself is not rebuilt), the Realtime presence websocket at /realtime/v1/websocket,
// and the Discord webhook that Looking To Play posts to (/discord/webhooks/{id}/{token}, listed at
// GET /discord/webhooks). In-memory tables loaded from standin-data.json; bound to 127.0.0.1 only.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SupabaseStandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private static readonly string[] Views = ["workshop_mod_cards", "mods_with_latest_release"];
    private static readonly string[] Reserved = ["select", "order", "offset", "limit"];

    private readonly object _gate = new();
    private readonly SemaphoreSlim _presenceOrder = new(1, 1);
    private readonly Dictionary<string, List<JsonObject>> _tables = new();
    private readonly List<JsonObject> _users = new();
    private readonly Dictionary<string, (JsonObject User, string Challenge)> _codes = new();
    private readonly Dictionary<string, (JsonObject User, DateTimeOffset ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, JsonObject> _refreshTokens = new();
    private readonly List<string> _webhookMessages = new();
    private readonly Dictionary<string, Dictionary<Connection, (string Key, JsonObject? Meta)>> _presence = new();
    private WebApplication? _app;
    private string _signedInUserKey;

    private StandInServer(string signedInUserKey)
    {
        _signedInUserKey = signedInUserKey;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "standin-data.json")))!;
        _users.AddRange(data["users"]!.AsArray().Select(u => u!.AsObject()));
        foreach (var table in data["tables"]!.AsObject())
        {
            _tables[table.Key] = table.Value!.AsArray().Select(r => r!.AsObject()).ToList();
        }
    }

    public string BaseUrl { get; private set; } = string.Empty;
    public string AnonKey { get; } = "standin-anon-key";
    public IReadOnlyList<string> WebhookMessages { get { lock (_gate) return _webhookMessages.ToList(); } }

    /// <summary>The stand-in user ("moderator", "creator", "player") the next authorize consents as.</summary>
    public void SignInAs(string userKey) { lock (_gate) _signedInUserKey = userKey; }

    public static async Task Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        var port = new Uri((config["urls"] ?? "http://127.0.0.1:54321").Split(';')[0]).Port;
        var server = new StandInServer(config["StandIn:User"] ?? "moderator");
        await server.ListenAsync(port);
        Console.WriteLine($"Supabase stand-in on {server.BaseUrl}, anon key {server.AnonKey}; webhook messages at {server.BaseUrl}/discord/webhooks");
        await server._app!.WaitForShutdownAsync();
    }

    /// <summary>Starts a fresh stand-in on 127.0.0.1 (port 0 picks a free one), signing in as "creator".</summary>
    public static async Task<StandInServer> StartAsync()
    {
        var server = new StandInServer("creator");
        await server.ListenAsync(0);
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private async Task ListenAsync(int port)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = _app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if ((path.StartsWith("/rest/") || path.StartsWith("/auth/")) && path != "/auth/v1/authorize"
                && context.Request.Headers["apikey"] != AnonKey)
            {
                await Error(401, "Invalid API key").ExecuteAsync(context);
                return;
            }

            await next();
        });
        app.MapGet("/auth/v1/authorize", Authorize);
        app.MapPost("/auth/v1/token", (Delegate)Token);
        app.MapGet("/auth/v1/user", (HttpContext context) => Caller(context) is { User: { } user } ? Results.Json(UserJson(user)) : Error(401, "invalid JWT"));
        app.MapPost("/auth/v1/logout", Logout);
        app.MapPost("/rest/v1/rpc/{fn}", Rpc);
        app.MapMethods("/rest/v1/{table}", ["GET", "POST", "PATCH", "DELETE"], Rest);
        app.Map("/realtime/v1/websocket", Realtime);
        app.MapPost("/discord/webhooks/{id}/{token}", async (HttpContext context) =>
        {
            // Any id and token are accepted and the raw body is stored, whereas Discord answers an
            // unknown webhook with an error.
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            lock (_gate) _webhookMessages.Add(body);
            return Results.NoContent();
        });
        app.MapGet("/discord/webhooks", () => Results.Json(WebhookMessages));
        await app.StartAsync();
        BaseUrl = app.Urls.First().TrimEnd('/');
        foreach (var row in _tables["discord_ltp_config"])
        {
            row["webhook_url"] = Text(row["webhook_url"])?.Replace("{base}", BaseUrl);
        }
    }

    // ---- Auth ----

    private IResult Authorize(HttpContext context)
    {
        var query = context.Request.Query;
        var redirect = query["redirect_to"].ToString();
        if (query["provider"] != "discord" || redirect.Length == 0 || query["code_challenge"].ToString().Length == 0)
        {
            return Error(400, "provider discord, redirect_to and code_challenge are required");
        }

        lock (_gate)
        {
            var user = _users.FirstOrDefault(u => Text(u["key"]) == _signedInUserKey);
            if (user == null)
            {
                return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "error=access_denied&error_description=unknown+stand-in+user");
            }

            var code = NewToken();
            _codes[code] = (user, query["code_challenge"].ToString());
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code);
        }
    }

    private async Task<IResult> Token(HttpContext context)
    {
        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
        lock (_gate)
        {
            JsonObject? user = null;
            switch (context.Request.Query["grant_type"].ToString())
            {
                case "pkce":
                    var verifier = Text(body["code_verifier"]) ?? string.Empty;
                    // The verifier is checked only as S256 (base64url SHA-256 without padding),
                    // whatever code_challenge_method was sent; Supabase Auth also accepts the
                    // plain method.
                    if (_codes.Remove(Text(body["auth_code"]) ?? string.Empty, out var code)
                        && code.Challenge == Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_'))
                    {
                        user = code.User;
                    }
                    break;
                case "refresh_token":
                    // A refresh token works only once here; Supabase Auth also accepts reuse
                    // within a short interval.
                    _refreshTokens.Remove(Text(body["refresh_token"]) ?? string.Empty, out user);
                    break;
            }

            if (user == null)
            {
                return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid or used grant" }, statusCode: 400);
            }

            // Access and refresh tokens are random strings of 48 hex characters, not the signed
            // JWTs that Supabase issues, so a client cannot read claims from them.
            var access = NewToken();
            var refresh = NewToken();
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
            _accessTokens[access] = (user, expiresAt);
            _refreshTokens[refresh] = user;
            return Results.Json(new JsonObject
            {
                ["access_token"] = access,
                ["token_type"] = "bearer",
                ["expires_in"] = 3600,
                ["expires_at"] = expiresAt.ToUnixTimeSeconds(),
                ["refresh_token"] = refresh,
                ["user"] = UserJson(user)
            });
        }
    }

    private IResult Logout(HttpContext context)
    {
        if (Caller(context) is not { User: { } user })
        {
            return Error(401, "invalid JWT");
        }

        lock (_gate)
        {
            foreach (var token in _accessTokens.Where(t => t.Value.User == user).Select(t => t.Key).ToList()) _accessTokens.Remove(token);
            foreach (var token in _refreshTokens.Where(t => t.Value == user).Select(t => t.Key).ToList()) _refreshTokens.Remove(token);
        }

        return Results.NoContent();
    }

    private static JsonObject UserJson(JsonObject user)
    {
        var appMetadata = new JsonObject { ["provider"] = "discord", ["providers"] = new JsonArray("discord") };
        if (user["role"] != null)
        {
            appMetadata["role"] = user["role"]!.DeepClone();
        }

        return new JsonObject
        {
            ["id"] = user["id"]!.DeepClone(),
            ["aud"] = "authenticated",
            ["role"] = "authenticated",
            ["email"] = user["email"]?.DeepClone(),
            ["app_metadata"] = appMetadata
        };
    }

    /// <summary>The bearer's user; Invalid for an unknown or expired token (the anon key is anonymous).</summary>
    private (JsonObject? User, bool Invalid) Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : string.Empty;
        return UserForToken(token);
    }

    private (JsonObject? User, bool Invalid) UserForToken(string? token)
    {
        if (string.IsNullOrEmpty(token) || token == AnonKey)
        {
            return (null, false);
        }

        lock (_gate)
        {
            return _accessTokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTimeOffset.UtcNow
                ? (entry.User, false)
                : (null, true);
        }
    }

    // ---- PostgREST ----

    private async Task<IResult> Rest(HttpContext context, string table)
    {
        var (user, invalid) = Caller(context);
        if (invalid)
        {
            return Error(401, "JWT expired");
        }

        var method = context.Request.Method;
        var query = context.Request.Query;
        // A body that is not valid JSON throws here and ends as a 500 error, whereas PostgREST
        // answers 400.
        var body = method is "POST" or "PATCH" ? await JsonNode.ParseAsync(context.Request.Body) : null;
        var representation = context.Request.Headers["Prefer"].ToString().Contains("return=representation");
        lock (_gate)
        {
            if (!_tables.ContainsKey(table) && !Views.Contains(table))
            {
                return Error(404, $"relation \"public.{table}\" does not exist");
            }

            if (method == "GET")
            {
                var rows = Order(ReadRows(table, user).Where(r => Matches(r, query)), query["order"]);
                if (int.TryParse(query["offset"], out var offset)) rows = rows.Skip(offset);
                if (int.TryParse(query["limit"], out var limit)) rows = rows.Take(limit);
                var select = query["select"].ToString();
                return Results.Json(new JsonArray(rows.Select(r => (JsonNode)Project(table, r, select.Length == 0 ? "*" : select)).ToArray()));
            }

            if (user == null)
            {
                return Error(401, "permission denied: sign in first");
            }

            // A POST must carry a single JSON object; an array, which PostgREST takes as a bulk
            // insert, throws in AsObject.
            var targets = method == "POST"
                ? [WithDefaults(table, body!.AsObject())]
                : _tables[table].Where(r => Matches(r, query)).ToList();
            // As row security's USING and WITH CHECK: the row as it is and as a change leaves it.
            if (targets.Any(r => !CanWrite(table, r, user)
                || (method == "PATCH" && !CanWrite(table, Patched(r, body!.AsObject()), user))))
            {
                return Error(403, $"new row violates row-level security policy for table \"{table}\"");
            }

            foreach (var row in targets)
            {
                switch (method)
                {
                    case "POST":
                        _tables[table].Add(row);
                        break;
                    case "PATCH":
                        Apply(row, body!.AsObject());
                        if (table == "mods") row["updated_at"] = DateTimeOffset.UtcNow.ToString("O");
                        break;
                    case "DELETE":
                        _tables[table].Remove(row);
                        break;
                }
            }

            var status = method == "POST" ? 201 : representation ? 200 : 204;
            return representation
                ? Results.Json(new JsonArray(targets.Select(t => t.DeepClone()).ToArray()), statusCode: status)
                : Results.StatusCode(status);
        }
    }

    private async Task<IResult> Rpc(HttpContext context, string fn)
    {
        if (Caller(context).Invalid)
        {
            return Error(401, "JWT expired");
        }

        var counter = fn switch { "record_mod_click" => "clicks_total", "record_mod_play" => "plays_total", _ => null };
        if (counter == null)
        {
            return Error(404, $"function public.{fn} does not exist");
        }

        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
        lock (_gate)
        {
            if (Find("mods", body?["p_mod_id"]) is not { } mod)
            {
                return Error(400, "mod not found");
            }

            var stats = _tables["mod_stats"].FirstOrDefault(s => Same(s["mod_id"], mod["id"]));
            if (stats == null)
            {
                stats = new JsonObject { ["mod_id"] = mod["id"]!.DeepClone(), ["plays_total"] = 0, ["clicks_total"] = 0 };
                _tables["mod_stats"].Add(stats);
            }

            stats[counter] = Long(stats[counter]) + 1;
            if (counter == "plays_total") stats["last_played_at"] = DateTimeOffset.UtcNow.ToString("O");
            return Results.NoContent();
        }
    }

    /// <summary>Row security for reads: the public sees listed, published mods and their listed rows.</summary>
    private IEnumerable<JsonObject> ReadRows(string table, JsonObject? user) => table switch
    {
        "workshop_mod_cards" => _tables["mods"].Where(PublicMod).Select(Card).ToList(),
        "mods_with_latest_release" => _tables["mods"].Where(m => PublicMod(m) || CanWriteMod(m, user))
            .Select(m => WithLatest(m, LatestRelease(m, listedOnly: !CanWriteMod(m, user)))).ToList(),
        "mod_releases" or "mod_feed_entries" => _tables[table]
            .Where(r => Find("mods", r["mod_id"]) is { } m && ((Bool(r["is_listed"]) && PublicMod(m)) || CanWriteMod(m, user))).ToList(),
        "discord_ltp_config" => user == null ? [] : _tables[table].ToList(),
        _ => _tables[table].ToList()
    };

    private bool CanWrite(string table, JsonObject row, JsonObject user) => table switch
    {
        "mods" => CanWriteMod(row, user),
        "mod_releases" or "mod_feed_entries" => CanWriteMod(Find("mods", row["mod_id"]), user),
        "profiles" => Same(row["id"], user["id"]),
        _ => IsModerator(user)
    };

    private static bool CanWriteMod(JsonObject? mod, JsonObject? user) =>
        mod != null && user != null && (Same(mod["owner_id"], user["id"]) || IsModerator(user));

    private static bool IsModerator(JsonObject? user) => Text(user?["role"]) == "moderator";

    private static bool PublicMod(JsonObject mod) => Text(mod["status"]) == "published" && Bool(mod["is_listed"]);

    private static JsonObject WithDefaults(string table, JsonObject row)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        row["id"] ??= Guid.NewGuid().ToString();
        if (table == "mods")
        {
            row["tags"] ??= new JsonArray();
            row["updated_at"] = now;
        }
        else if (table is "mod_releases" or "mod_feed_entries")
        {
            row["is_listed"] ??= true;
        }

        row["created_at"] ??= now;
        return row;
    }

    private JsonObject? LatestRelease(JsonObject mod, bool listedOnly) => _tables["mod_releases"]
        .Where(r => Same(r["mod_id"], mod["id"]) && (!listedOnly || Bool(r["is_listed"])))
        .OrderByDescending(r => Text(r["released_on"]), StringComparer.Ordinal)
        .ThenByDescending(r => Text(r["created_at"]), StringComparer.Ordinal)
        .FirstOrDefault();

    private static JsonObject WithLatest(JsonObject mod, JsonObject? release)
    {
        var row = mod.DeepClone().AsObject();
        row["latest_version"] = release?["version"]?.DeepClone();
        row["latest_download_url"] = release?["download_url"]?.DeepClone();
        return row;
    }

    private JsonObject Card(JsonObject mod)
    {
        var game = Find("games", mod["game_id"]);
        var release = LatestRelease(mod, listedOnly: true);
        var stats = _tables["mod_stats"].FirstOrDefault(s => Same(s["mod_id"], mod["id"]));
        var card = new JsonObject
        {
            ["mod_id"] = mod["id"]?.DeepClone(),
            ["mod_name"] = mod["name"]?.DeepClone(),
            ["game_code"] = game?["code"]?.DeepClone(),
            ["game_name"] = game?["name"]?.DeepClone(),
            ["platform_name"] = Find("platforms", mod["platform_id"])?["name"]?.DeepClone(),
            ["latest_release_version"] = release?["version"]?.DeepClone(),
            ["latest_release_download_url"] = release?["download_url"]?.DeepClone(),
            ["plays_total"] = Long(stats?["plays_total"]),
            ["last_played_at"] = stats?["last_played_at"]?.DeepClone()
        };
        foreach (var column in new[] { "slug", "summary", "description", "game_id", "platform_id", "banner_url", "icon_url", "homepage_url", "creator_display_name", "status", "is_listed", "tags", "updated_at" })
        {
            card[column] = mod[column]?.DeepClone();
        }

        return card;
    }

    private JsonObject? Find(string table, JsonNode? id) => id == null ? null : _tables[table].FirstOrDefault(r => Same(r["id"], id));

    private static bool Matches(JsonObject row, IQueryCollection query) =>
        query.Where(q => !Reserved.Contains(q.Key)).All(q => q.Value.All(filter => Test(row[q.Key], filter ?? string.Empty)));

    private static bool Test(JsonNode? node, string filter)
    {
        var dot = filter.IndexOf('.');
        if (dot < 0) return false;
        var (op, value, text) = (filter[..dot], filter[(dot + 1)..], Text(node));
        // Only the eq and ilike operators are understood, and eq here ignores case. PostgREST also
        // offers operators such as gt, in and is, compares text case-sensitively with eq, and
        // rejects an unknown operator with a 400 error, where this stub simply matches no row.
        return op switch
        {
            "eq" => string.Equals(text, value, StringComparison.OrdinalIgnoreCase),
            "ilike" => text != null
                && Regex.IsMatch(text, "^" + Regex.Escape(value).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase),
            _ => false
        };
    }

    /// <summary>Orders by the one column the app's calls name, as column.asc or column.desc.</summary>
    private static IEnumerable<JsonObject> Order(IEnumerable<JsonObject> rows, string? order)
    {
        if (string.IsNullOrEmpty(order)) return rows;
        var parts = order.Split('.');
        Func<JsonObject, string?> key = r => Text(r[parts[0]]);
        // Rows are compared on their JSON text, ordinally, so numbers compare as text and 10 sorts
        // before 9, and a missing value comes first in ascending order. PostgREST sorts by column
        // type, accepts several columns and puts nulls last in ascending order.
        return parts.Contains("desc") ? rows.OrderByDescending(key, StringComparer.Ordinal) : rows.OrderBy(key, StringComparer.Ordinal);
    }

    /// <summary>Applies select: columns, * and embedded child tables such as game_builds(*).</summary>
    private JsonObject Project(string table, JsonObject row, string select)
    {
        var result = new JsonObject();
        var depth = 0;
        var start = 0;
        for (var i = 0; i <= select.Length; i++)
        {
            if (i < select.Length && select[i] != ',') { depth += select[i] == '(' ? 1 : select[i] == ')' ? -1 : 0; continue; }
            if (depth > 0) continue;
            var item = select[start..i].Trim();
            start = i + 1;
            var paren = item.IndexOf('(');
            if (item == "*")
            {
                foreach (var column in row) result[column.Key] = column.Value?.DeepClone();
            }
            else if (paren > 0 && _tables.TryGetValue(item[..paren], out var children))
            {
                // The foreign key is the parent table's name with trailing s removed plus _id, so
                // games gives game_id; PostgREST follows declared foreign keys instead. Children
                // are copied whole, ignoring the column list inside the parentheses and skipping
                // the read filtering that ReadRows applies, unlike PostgREST.
                var foreignKey = table.TrimEnd('s') + "_id";
                result[item[..paren]] = new JsonArray(children.Where(c => Same(c[foreignKey], row["id"])).Select(c => (JsonNode)c.DeepClone()).ToArray());
            }
            else if (item.Length > 0)
            {
                result[item] = row[item]?.DeepClone();
            }
        }

        return result;
    }

    // ---- Realtime (Phoenix channels, presence only) ----

    private async Task Realtime(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["apikey"] != AnonKey)
        {
            context.Response.StatusCode = 401;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(socket);
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var envelope = JsonNode.Parse(message.ToArray()) as JsonObject;
                message.SetLength(0);
                if (envelope != null) await InOrderAsync(() => HandleRealtime(connection, envelope));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            await InOrderAsync(() =>
            {
                lock (_gate) return _presence.Keys.ToList().SelectMany(topic => LeaveLocked(connection, topic)).ToList();
            });
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
    }

    private List<(Connection, JsonObject)> HandleRealtime(Connection connection, JsonObject envelope)
    {
        var topic = Text(envelope["topic"]) ?? string.Empty;
        var reference = envelope["ref"];
        var payload = envelope["payload"] as JsonObject;
        var outgoing = new List<(Connection, JsonObject)>();
        lock (_gate)
        {
            // Events other than these three get no reply, including the heartbeat on topic
            // phoenix, which Supabase Realtime answers with phx_reply ok; broadcast and
            // database-change subscriptions are not served here.
            switch (Text(envelope["event"]))
            {
                case "phx_join":
                    if (UserForToken(Text(payload?["access_token"])).Invalid)
                    {
                        outgoing.Add((connection, Reply(topic, reference, "error")));
                        break;
                    }

                    if (!_presence.TryGetValue(topic, out var joined)) _presence[topic] = joined = new();
                    joined[connection] = (Text(payload?["config"]?["presence"]?["key"]) ?? Guid.NewGuid().ToString(), null);
                    outgoing.Add((connection, Reply(topic, reference, "ok")));
                    outgoing.Add((connection, Message(topic, "presence_state", PresenceMap(joined.Values.Where(m => m.Meta != null)))));
                    break;
                case "presence":
                    if (!_presence.TryGetValue(topic, out var members) || !members.TryGetValue(connection, out var member))
                    {
                        outgoing.Add((connection, Reply(topic, reference, "error")));
                        break;
                    }

                    outgoing.Add((connection, Reply(topic, reference, "ok")));
                    if (member.Meta != null)
                    {
                        members[connection] = (member.Key, null);
                        outgoing.AddRange(Diff(topic, members.Keys, [], [member]));
                    }

                    if (Text(payload?["event"]) == "track")
                    {
                        var meta = (payload?["payload"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
                        meta["phx_ref"] = NewToken()[..12];
                        members[connection] = (member.Key, meta);
                        outgoing.AddRange(Diff(topic, members.Keys, [members[connection]], []));
                    }
                    break;
                case "phx_leave":
                    outgoing.Add((connection, Reply(topic, reference, "ok")));
                    outgoing.AddRange(LeaveLocked(connection, topic));
                    break;
            }
        }

        return outgoing;
    }

    private List<(Connection, JsonObject)> LeaveLocked(Connection connection, string topic)
    {
        if (!_presence.TryGetValue(topic, out var members) || !members.Remove(connection, out var member) || member.Meta == null)
        {
            return [];
        }

        return Diff(topic, members.Keys, [], [member]);
    }

    private static List<(Connection, JsonObject)> Diff(string topic, IEnumerable<Connection> targets, (string Key, JsonObject? Meta)[] joins, (string Key, JsonObject? Meta)[] leaves)
    {
        var payload = new JsonObject { ["joins"] = PresenceMap(joins), ["leaves"] = PresenceMap(leaves) };
        return targets.Select(target => (target, Message(topic, "presence_diff", payload.DeepClone()))).ToList();
    }

    private static JsonObject PresenceMap(IEnumerable<(string Key, JsonObject? Meta)> members)
    {
        var map = new JsonObject();
        foreach (var group in members.GroupBy(m => m.Key))
        {
            map[group.Key] = new JsonObject { ["metas"] = new JsonArray(group.Select(m => (JsonNode?)m.Meta?.DeepClone()).ToArray()) };
        }

        return map;
    }

    private static JsonObject Reply(string topic, JsonNode? reference, string status) =>
        new() { ["topic"] = topic, ["event"] = "phx_reply", ["payload"] = new JsonObject { ["status"] = status, ["response"] = new JsonObject() }, ["ref"] = reference?.DeepClone() };

    private static JsonObject Message(string topic, string eventName, JsonNode payload) =>
        new() { ["topic"] = topic, ["event"] = eventName, ["payload"] = payload, ["ref"] = null };

    /// <summary>
    /// Works out presence messages and sends them before the next are worked out, so every client
    /// gets them in the order they were made (a presence_state never overtakes a later diff).
    /// </summary>
    private async Task InOrderAsync(Func<List<(Connection Target, JsonObject Message)>> compute)
    {
        await _presenceOrder.WaitAsync();
        try
        {
            foreach (var (target, message) in compute()) await target.SendAsync(message);
        }
        finally
        {
            _presenceOrder.Release();
        }
    }

    private sealed class Connection(WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(JsonObject message)
        {
            await _send.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _send.Release();
            }
        }
    }

    // ---- Helpers ----

    private static JsonObject Patched(JsonObject row, JsonObject changes) => Apply(row.DeepClone().AsObject(), changes);

    private static JsonObject Apply(JsonObject row, JsonObject changes)
    {
        foreach (var change in changes) row[change.Key] = change.Value?.DeepClone();
        return row;
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status.ToString(), ["message"] = message }, statusCode: status);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : node?.ToJsonString();

    private static bool Same(JsonNode? a, JsonNode? b) => a != null && string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

    private static bool Bool(JsonNode? node) => node?.GetValueKind() == JsonValueKind.True;

    private static long Long(JsonNode? node) => node == null ? 0 : long.Parse(node.ToJsonString());
}
