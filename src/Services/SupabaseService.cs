/*
 * Talks to a Supabase backend over HttpClient for sign-in, mod, release and feed-entry rows, click
 * and play recording, and Looking To Play state. Every request goes through SendRawAsync, which
 * refreshes an expiring session first, sets the apikey and bearer headers, and turns a failed
 * status into an HttpRequestException carrying that status; the typed SendAsync deserializes the
 * body, and the untyped one checks that a PATCH or DELETE changed a row. CurrentSession and
 * CurrentProfile are the shared state: sign-in or a stored session fills the session,
 * InitializeAsync loads user and profile, and ClearSession empties both along with the stored
 * tokens.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Haruspis.Models;
using Haruspis.Views;
using Serilog;

namespace Haruspis.Services;

/// <summary>
/// The app's Supabase client on plain HTTP: PostgREST under /rest/v1, Auth under /auth/v1, the
/// anon key in the apikey header and the signed-in user's access token as the bearer. The session
/// is kept in SecureStorageService and refreshed when it has expired.
/// </summary>
public sealed class SupabaseService : ISupabaseService
{
    /// <summary>
    /// Keys for the access token, refresh token and expiry (Unix seconds, as text) in secure
    /// storage; SaveSession, LoadStoredSession and ClearSession must use the same three.
    /// </summary>
    private const string AccessTokenKey = "supabase_access_token";
    private const string RefreshTokenKey = "supabase_refresh_token";
    private const string ExpiresAtKey = "supabase_expires_at";
    /// <summary>
    /// Applies to each of the two waits in SignInWithDiscordAsync separately; running out surfaces
    /// as a TimeoutException.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
    private static readonly Serilog.ILogger Logger = Log.ForContext<SupabaseService>();
    /// <summary>
    /// Null properties are left out of every request body, so a PATCH built from a DTO only touches
    /// the columns whose properties are set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly SupabaseOptions _options;
    private readonly SecureStorageService _secureStorage;
    private readonly Func<Uri, Task> _openBrowser;
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public SupabaseService(SupabaseOptions options, SecureStorageService secureStorage, Func<Uri, Task> openBrowser, HttpClient? httpClient = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _openBrowser = openBrowser ?? throw new ArgumentNullException(nameof(openBrowser));
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// IsModerator is only true after LoadUserAsync has read the user's app metadata; a session
    /// fresh from sign-in or refresh has it false until then.
    /// </summary>
    public bool IsSignedIn => CurrentSession != null;
    public bool IsModerator => CurrentSession?.IsModerator == true;
    public SupabaseSession? CurrentSession { get; private set; }
    public SupabaseProfile? CurrentProfile { get; private set; }

    /// <summary>
    /// Uses the session in memory, else the stored one, and does nothing when neither exists. An
    /// expiring session is refreshed first, then LoadUserAsync makes it current and fills its user
    /// id, moderator flag and profile. Only 400, 401 and 403 answers drop the session; network
    /// failures and other statuses propagate and keep it.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var session = CurrentSession ?? LoadStoredSession();
        if (session == null)
        {
            return;
        }

        try
        {
            if (IsExpiring(session))
            {
                session = await RefreshSessionAsync(session, cancellationToken);
            }

            await LoadUserAsync(session, cancellationToken);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // A rejected session is dropped so the app goes on signed out rather than failing.
            Logger.Warning(ex, "The saved Supabase session was rejected; signing out");
            ClearSession();
        }
    }

    public async Task SignInWithDiscordAsync(CancellationToken cancellationToken = default)
    {
        // PKCE: 32 random bytes become a 43-character verifier, and the challenge is its SHA-256
        // hash in the same Base64Url form; the verifier is sent only later, with the code, in the
        // token exchange.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // A free loopback port is picked first because HttpListener needs a fixed prefix, and
        // HttpListener prefixes must end with a slash.
        var redirect = $"http://127.0.0.1:{GetFreeLoopbackPort()}/auth/callback/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        var authorizeUri = BuildUri("/auth/v1/authorize?provider=discord"
            + "&redirect_to=" + Uri.EscapeDataString(redirect)
            + "&code_challenge=" + Uri.EscapeDataString(challenge)
            + "&code_challenge_method=s256");

        // The browser is not awaited before the callback arrives: a client that follows redirects
        // only finishes once the listener has answered.
        var contextTask = listener.GetContextAsync();
        var browserTask = _openBrowser(authorizeUri);
        // If the browser task ends before the callback, it is awaited so an error opening the
        // browser surfaces at once instead of after the full timeout.
        if (await Task.WhenAny(contextTask, browserTask).WaitAsync(SignInTimeout, cancellationToken) == browserTask)
        {
            await browserTask; // throws when the browser could not be opened
        }

        // The callback then gets its own timeout, since the first wait may have ended on the
        // browser task.
        var context = await contextTask.WaitAsync(SignInTimeout, cancellationToken);
        var code = context.Request.QueryString["code"];
        var error = context.Request.QueryString["error_description"] ?? context.Request.QueryString["error"];

        // The browser is answered before the outcome is checked, so the page never hangs; the
        // error text goes only into the exception.
        var page = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(code)
            ? "<html><body>Sign-in failed. You can close this window.</body></html>"
            : "<html><body>Signed in. You can close this window and return to the app.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page, cancellationToken);
        context.Response.Close();
        await browserTask;

        if (string.IsNullOrEmpty(code))
        {
            throw new InvalidOperationException("Discord sign-in did not complete: " + (error ?? "no code returned"));
        }

        // The code and verifier are exchanged without a user token, as none exists yet; the
        // returned tokens are stored at once by SaveSession.
        var token = await SendAsync<TokenResponse>(
            HttpMethod.Post,
            "/auth/v1/token?grant_type=pkce",
            new Dictionary<string, string> { ["auth_code"] = code, ["code_verifier"] = verifier },
            anonymous: true,
            cancellationToken: cancellationToken);
        // The user and profile are loaded by the InitializeAsync that follows a sign-in.
        CurrentSession = SaveSession(token!);
        Logger.Information("Signed in to Supabase as {UserId}", CurrentSession.UserId);
    }

    /// <summary>
    /// The server logout is only sent while a session is loaded, and carries that session's token.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession != null)
        {
            try
            {
                await SendAsync(HttpMethod.Post, "/auth/v1/logout", null, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                // The local session is dropped even when the server cannot be told.
                Logger.Warning(ex, "Supabase logout request failed");
            }
        }

        ClearSession();
    }

    public Task<IReadOnlyList<SupabaseWorkshopModCard>> GetWorkshopModCardsAsync(
        Guid? gameId,
        Guid? platformId,
        string? search,
        string? orderBy,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // Example: page 2, pageSize 20, search "wars" and no orderBy give a mod_name ilike filter
        // on the escaped *wars* pattern, order=updated_at.desc, offset=40 and limit=20; in
        // PostgREST * is the ilike wildcard, so the text matches anywhere in the name, and a
        // negative page counts as page 0.
        var query = new StringBuilder("/rest/v1/workshop_mod_cards?select=*");
        if (gameId.HasValue)
        {
            query.Append("&game_id=eq.").Append(gameId.Value);
        }

        if (platformId.HasValue)
        {
            query.Append("&platform_id=eq.").Append(platformId.Value);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Append("&mod_name=ilike.").Append(Uri.EscapeDataString($"*{search.Trim()}*"));
        }

        query.Append("&order=").Append(Uri.EscapeDataString(string.IsNullOrWhiteSpace(orderBy) ? "updated_at.desc" : orderBy));
        query.Append("&offset=").Append(Math.Max(page, 0) * pageSize).Append("&limit=").Append(pageSize);
        return GetListAsync<SupabaseWorkshopModCard>(query.ToString(), cancellationToken);
    }

    /// <summary>
    /// Each game comes with its game_builds rows embedded, sorted by name.
    /// </summary>
    public Task<IReadOnlyList<SupabaseGame>> GetGamesAsync(CancellationToken cancellationToken = default) =>
        GetListAsync<SupabaseGame>("/rest/v1/games?select=*,game_builds(*)&order=name.asc", cancellationToken);

    /// <summary>
    /// Signed out, or with no user id known yet, gives an empty list without any request.
    /// </summary>
    public Task<IReadOnlyList<SupabaseModWithLatestRelease>> GetMyModsAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession?.UserId is not { } userId)
        {
            return Task.FromResult<IReadOnlyList<SupabaseModWithLatestRelease>>(Array.Empty<SupabaseModWithLatestRelease>());
        }

        return GetListAsync<SupabaseModWithLatestRelease>(
            $"/rest/v1/mods_with_latest_release?select=*&owner_id=eq.{userId}&order=updated_at.desc", cancellationToken);
    }

    /// <summary>
    /// Non-moderators get an empty list without any request; each filter is left out when its
    /// argument is null or blank.
    /// </summary>
    public Task<IReadOnlyList<SupabaseModWithLatestRelease>> GetAllModsForModerationAsync(
        string? search,
        string? status,
        bool? listed,
        CancellationToken cancellationToken = default)
    {
        if (!IsModerator)
        {
            return Task.FromResult<IReadOnlyList<SupabaseModWithLatestRelease>>(Array.Empty<SupabaseModWithLatestRelease>());
        }

        var query = new StringBuilder("/rest/v1/mods_with_latest_release?select=*&order=updated_at.desc");
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Append("&name=ilike.").Append(Uri.EscapeDataString($"*{search.Trim()}*"));
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            query.Append("&status=eq.").Append(Uri.EscapeDataString(status));
        }

        if (listed.HasValue)
        {
            query.Append("&is_listed=eq.").Append(listed.Value ? "true" : "false");
        }

        return GetListAsync<SupabaseModWithLatestRelease>(query.ToString(), cancellationToken);
    }

    /// <summary>
    /// With allowHidden the user's token is used and no status or listing filter is added; the
    /// first row, or null, is returned.
    /// </summary>
    public async Task<SupabaseModWithLatestRelease?> GetModAsync(Guid modId, bool allowHidden, CancellationToken cancellationToken = default)
    {
        // The public view is asked for without the user's token, so row security gives exactly
        // what anyone would see.
        var path = $"/rest/v1/mods_with_latest_release?select=*&id=eq.{modId}"
            + (allowHidden ? string.Empty : "&status=eq.published&is_listed=eq.true");
        var rows = await SendAsync<List<SupabaseModWithLatestRelease>>(HttpMethod.Get, path, null, anonymous: !allowHidden, cancellationToken: cancellationToken);
        return rows?.FirstOrDefault();
    }

    public Task<IReadOnlyList<SupabaseModRelease>> GetModReleasesAsync(Guid modId, bool includeUnlisted, CancellationToken cancellationToken = default) =>
        GetListAsync<SupabaseModRelease>(
            $"/rest/v1/mod_releases?select=*&mod_id=eq.{modId}&order=created_at.desc" + (includeUnlisted ? string.Empty : "&is_listed=eq.true"),
            cancellationToken);

    public Task<IReadOnlyList<SupabaseModFeedEntry>> GetModFeedEntriesAsync(Guid modId, bool includeUnlisted, CancellationToken cancellationToken = default) =>
        GetListAsync<SupabaseModFeedEntry>(
            $"/rest/v1/mod_feed_entries?select=*&mod_id=eq.{modId}&order=occurred_on.desc" + (includeUnlisted ? string.Empty : "&is_listed=eq.true"),
            cancellationToken);

    /// <summary>
    /// Example slug: "My Cool Mod 2!" becomes "my-cool-mod-2", since every character other than a
    /// letter or digit splits the name and empty pieces are dropped. A new mod starts as an
    /// unlisted draft, and return=representation makes PostgREST answer with the created row, which
    /// Single requires to be exactly one.
    /// </summary>
    public async Task<SupabaseModWithLatestRelease> CreateModAsync(string name, Guid gameId, string? summary, CancellationToken cancellationToken = default)
    {
        var userId = CurrentSession?.UserId ?? throw new InvalidOperationException("Sign in to create a mod.");
        var slug = string.Join('-', new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var body = new Dictionary<string, object?>
        {
            ["owner_id"] = userId,
            ["name"] = name,
            ["slug"] = slug,
            ["game_id"] = gameId,
            ["summary"] = summary,
            ["creator_display_name"] = CurrentProfile?.DisplayName ?? CurrentProfile?.Username,
            ["status"] = "draft",
            ["is_listed"] = false
        };
        var rows = await SendAsync<List<SupabaseModWithLatestRelease>>(HttpMethod.Post, "/rest/v1/mods", body, representation: true, cancellationToken: cancellationToken);
        return rows!.Single();
    }

    /// <summary>
    /// These PATCH and DELETE helpers use the untyped SendAsync, so a change that matches no row
    /// fails as Forbidden instead of passing silently.
    /// </summary>
    public Task UpdateModAsync(Guid modId, ModUpdateDto update, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mods?id=eq.{modId}", update, cancellationToken);

    public Task SetModListedAsync(Guid modId, bool isListed, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mods?id=eq.{modId}", new Dictionary<string, object> { ["is_listed"] = isListed }, cancellationToken);

    public Task SetModStatusAsync(Guid modId, string status, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mods?id=eq.{modId}", new Dictionary<string, object> { ["status"] = status }, cancellationToken);

    public Task DeleteModAsync(Guid modId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, $"/rest/v1/mods?id=eq.{modId}", null, cancellationToken);

    /// <summary>
    /// The DTO is turned into a JsonObject, with null properties left out, so mod_id can be added;
    /// the inserted row comes back through return=representation.
    /// </summary>
    public async Task<SupabaseModRelease> AddReleaseAsync(Guid modId, ReleaseUpdateDto release, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.SerializeToNode(release, JsonOptions)!.AsObject();
        body["mod_id"] = modId.ToString();
        var rows = await SendAsync<List<SupabaseModRelease>>(HttpMethod.Post, "/rest/v1/mod_releases", body, representation: true, cancellationToken: cancellationToken);
        return rows!.Single();
    }

    public Task UpdateReleaseAsync(Guid releaseId, ReleaseUpdateDto update, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mod_releases?id=eq.{releaseId}", update, cancellationToken);

    public Task SetReleaseListedAsync(Guid releaseId, bool isListed, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mod_releases?id=eq.{releaseId}", new Dictionary<string, object> { ["is_listed"] = isListed }, cancellationToken);

    public Task DeleteReleaseAsync(Guid releaseId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, $"/rest/v1/mod_releases?id=eq.{releaseId}", null, cancellationToken);

    /// <summary>
    /// The mod's id must parse as a GUID, so a mod with no Supabase id is refused with
    /// ArgumentException before any request.
    /// </summary>
    public async Task<SupabaseModFeedEntry> AddFeedEntryAsync(AddFeedEntryRequest request, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(request.Mod?.Id, out var modId))
        {
            throw new ArgumentException("The feed entry names no Supabase mod.", nameof(request));
        }

        var body = new FeedEntryUpdateDto
        {
            OccurredOn = request.OccurredOn,
            EntryTag = request.EntryTag,
            Title = request.Title,
            Summary = request.Summary,
            HeaderImageUrl = request.HeaderImageUrl,
            BodyMarkdown = request.BodyMarkdown
        };
        var node = JsonSerializer.SerializeToNode(body, JsonOptions)!.AsObject();
        node["mod_id"] = modId.ToString();
        var rows = await SendAsync<List<SupabaseModFeedEntry>>(HttpMethod.Post, "/rest/v1/mod_feed_entries", node, representation: true, cancellationToken: cancellationToken);
        return rows!.Single();
    }

    public Task UpdateFeedEntryAsync(Guid entryId, FeedEntryUpdateDto update, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mod_feed_entries?id=eq.{entryId}", update, cancellationToken);

    public Task SetFeedEntryListedAsync(Guid entryId, bool isListed, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Patch, $"/rest/v1/mod_feed_entries?id=eq.{entryId}", new Dictionary<string, object> { ["is_listed"] = isListed }, cancellationToken);

    public Task DeleteFeedEntryAsync(Guid entryId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, $"/rest/v1/mod_feed_entries?id=eq.{entryId}", null, cancellationToken);

    /// <summary>
    /// RPC calls are POSTs, so the untyped SendAsync neither asks for nor checks changed rows.
    /// </summary>
    public Task RecordModClickAsync(Guid modId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/rest/v1/rpc/record_mod_click", new Dictionary<string, object> { ["p_mod_id"] = modId }, cancellationToken);

    public Task RecordModPlayAsync(Guid modId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/rest/v1/rpc/record_mod_play", new Dictionary<string, object> { ["p_mod_id"] = modId }, cancellationToken);

    /// <summary>
    /// At most one row is read, and a row with a blank webhook counts as none.
    /// </summary>
    public async Task<DiscordLtpConfiguration?> GetDiscordLtpConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var rows = await GetListAsync<DiscordLtpConfiguration>("/rest/v1/discord_ltp_config?select=webhook_url,role_id&limit=1", cancellationToken);
        return rows.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.WebhookUrl));
    }

    /// <summary>
    /// Signed out gives null, which SyncCooldownFromServerAsync takes as nothing to merge.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastLookingToPlaySentAtAsync(CancellationToken cancellationToken = default)
    {
        if (CurrentSession?.UserId is not { } userId)
        {
            return null;
        }

        var rows = await GetListAsync<LtpState>($"/rest/v1/profiles?select=last_ltp_sent_at&id=eq.{userId}", cancellationToken);
        return rows.FirstOrDefault()?.LastSentAt;
    }

    /// <summary>
    /// Signed out, this does nothing and reports success; signed in, the PATCH fails as Forbidden
    /// when no profile row is changed.
    /// </summary>
    public Task SetLastLookingToPlaySentAtAsync(DateTimeOffset sentAt, CancellationToken cancellationToken = default)
    {
        if (CurrentSession?.UserId is not { } userId)
        {
            return Task.CompletedTask;
        }

        return SendAsync(HttpMethod.Patch, $"/rest/v1/profiles?id=eq.{userId}", new LtpState { LastSentAt = sentAt }, cancellationToken);
    }

    /// <summary>
    /// CurrentSession is set before the first request so it carries this session's bearer token;
    /// the user id and moderator flag come from the Auth user, and a missing profile row leaves
    /// CurrentProfile null.
    /// </summary>
    private async Task LoadUserAsync(SupabaseSession session, CancellationToken cancellationToken)
    {
        CurrentSession = session;
        var user = await SendAsync<SupabaseUser>(HttpMethod.Get, "/auth/v1/user", null, cancellationToken: cancellationToken);
        session.UserId = user!.Id;
        session.IsModerator = IsModeratorMetadata(user.AppMetadata);
        var profiles = await GetListAsync<SupabaseProfile>($"/rest/v1/profiles?select=*&id=eq.{user.Id}", cancellationToken);
        CurrentProfile = profiles.FirstOrDefault();
    }

    /// <summary>
    /// Moderator when app_metadata has role "moderator" in any case, or is_moderator true; anything
    /// else, including a missing or non-object value, is not.
    /// </summary>
    private static bool IsModeratorMetadata(JsonElement appMetadata)
    {
        if (appMetadata.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return (appMetadata.TryGetProperty("role", out var role) && role.ValueKind == JsonValueKind.String
                && string.Equals(role.GetString(), "moderator", StringComparison.OrdinalIgnoreCase))
            || (appMetadata.TryGetProperty("is_moderator", out var flag) && flag.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// One refresh at a time: a refresh token is good once, so calls that find the session expired
    /// together take the session the first of them refreshed (and stored, when no session is
    /// loaded yet at start).
    /// </summary>
    private async Task<SupabaseSession> RefreshSessionAsync(SupabaseSession expired, CancellationToken cancellationToken)
    {
        // Inside the gate the newest session is looked up again: a caller that waited finds the
        // one the previous holder refreshed, no longer expiring, and returns it without a second
        // refresh.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var current = CurrentSession ?? LoadStoredSession() ?? expired;
            if (!IsExpiring(current))
            {
                return current;
            }

            // Sent anonymously, because the access token being replaced is the expiring one.
            var token = await SendAsync<TokenResponse>(
                HttpMethod.Post,
                "/auth/v1/token?grant_type=refresh_token",
                new Dictionary<string, string> { ["refresh_token"] = current.RefreshToken },
                anonymous: true,
                cancellationToken: cancellationToken);
            var session = SaveSession(token!);
            // The existing CurrentSession object is updated in place, so its UserId and
            // IsModerator, which the token answer may not carry, stay as they were, and any code
            // holding that object sees the new tokens.
            if (CurrentSession != null)
            {
                CurrentSession.AccessToken = session.AccessToken;
                CurrentSession.RefreshToken = session.RefreshToken;
                CurrentSession.ExpiresAt = session.ExpiresAt;
                return CurrentSession;
            }

            return session;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// A one-minute margin: a token with 50 seconds left already counts as expiring, so a request
    /// is not sent with a token that runs out on the way.
    /// </summary>
    private static bool IsExpiring(SupabaseSession session) => session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1);

    private SupabaseSession SaveSession(TokenResponse token)
    {
        // The server's expires_at in Unix seconds wins; otherwise expires_in is counted from now,
        // so 3600 means one hour after saving.
        var expiresAt = token.ExpiresAt is { } seconds
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn);
        _secureStorage.Save(AccessTokenKey, token.AccessToken);
        _secureStorage.Save(RefreshTokenKey, token.RefreshToken);
        _secureStorage.Save(ExpiresAtKey, expiresAt.ToUnixTimeSeconds().ToString());
        return new SupabaseSession
        {
            AccessToken = token.AccessToken,
            RefreshToken = token.RefreshToken,
            ExpiresAt = expiresAt,
            UserId = token.User?.Id
        };
    }

    /// <summary>
    /// Both tokens must be present; the user id is not stored, so a loaded session has none until
    /// LoadUserAsync runs.
    /// </summary>
    private SupabaseSession? LoadStoredSession()
    {
        var accessToken = _secureStorage.Get(AccessTokenKey);
        var refreshToken = _secureStorage.Get(RefreshTokenKey);
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
        {
            return null;
        }

        // A missing or unreadable expiry counts as expired, so the session is refreshed.
        long.TryParse(_secureStorage.Get(ExpiresAtKey), out var expiresAt);
        return new SupabaseSession
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expiresAt)
        };
    }

    /// <summary>
    /// Memory and storage are cleared together, so the next start finds no session either.
    /// </summary>
    private void ClearSession()
    {
        CurrentSession = null;
        CurrentProfile = null;
        _secureStorage.Delete(AccessTokenKey);
        _secureStorage.Delete(RefreshTokenKey);
        _secureStorage.Delete(ExpiresAtKey);
    }

    /// <summary>
    /// A JSON null body becomes an empty list.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken cancellationToken) =>
        await SendAsync<List<T>>(HttpMethod.Get, path, null, cancellationToken: cancellationToken) ?? new List<T>();

    /// <summary>
    /// For PATCH and DELETE, changesRows is also passed as the representation flag, so the response
    /// lists the changed rows that the check below counts.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Row security hides the rows a user may not change, so PostgREST answers a change of none
        // with an empty list rather than an error; the rows changed are asked for to tell.
        var changesRows = method == HttpMethod.Patch || method == HttpMethod.Delete;
        using var response = await SendRawAsync(method, path, body, false, changesRows, cancellationToken);
        if (changesRows && JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken)) is JsonArray { Count: 0 })
        {
            throw new HttpRequestException(
                $"Supabase {method} {path.Split('?')[0]} changed no row: it does not exist or you may not change it.",
                null,
                HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Returns default when the body is JSON null, and checks no changed rows; callers that need
    /// one row apply Single or FirstOrDefault to the list.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, bool anonymous = false, bool representation = false, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(method, path, body, anonymous, representation, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, bool anonymous, bool representation, CancellationToken cancellationToken)
    {
        // Anonymous calls skip the refresh, since they send the anon key as the bearer.
        if (!anonymous && CurrentSession is { } session && IsExpiring(session))
        {
            await RefreshSessionAsync(session, cancellationToken);
        }

        using var request = new HttpRequestMessage(method, BuildUri(path));
        // The apikey header always carries the anon key; the bearer is the user's access token
        // when signed in and not anonymous, otherwise the anon key too.
        request.Headers.TryAddWithoutValidation("apikey", _options.AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            !anonymous && CurrentSession != null ? CurrentSession.AccessToken : _options.AnonKey);
        if (representation)
        {
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
        }

        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        }

        var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the response is disposed so the server's error text goes into
        // the message; the status code stays on the exception for callers such as InitializeAsync
        // to filter on.
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Dispose();
            throw new HttpRequestException(
                $"Supabase {method} {path.Split('?')[0]} failed ({(int)response.StatusCode}): {text}",
                null,
                response.StatusCode);
        }

        // The caller owns the returned response and disposes it.
        return response;
    }

    /// <summary>
    /// Trailing slashes on the configured URL are trimmed, since every path passed in starts with
    /// one.
    /// </summary>
    private Uri BuildUri(string path) => new(_options.Url.TrimEnd('/') + path);

    /// <summary>
    /// Binding port 0 lets the system choose a free port, which is read and released so
    /// HttpListener can take it.
    /// </summary>
    private static int GetFreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Unpadded Base64Url, as PKCE uses: + becomes -, / becomes _, and trailing = signs are
    /// removed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Auth's token answer, shared by the PKCE exchange and the refresh; expires_at and user may be
    /// absent.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = string.Empty;
        [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
        [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
        [JsonPropertyName("user")] public SupabaseUser? User { get; set; }
    }

    /// <summary>
    /// Used for both reading and writing the profile's last_ltp_sent_at column; null means never
    /// sent.
    /// </summary>
    private sealed class LtpState
    {
        [JsonPropertyName("last_ltp_sent_at")] public DateTimeOffset? LastSentAt { get; set; }
    }
}
