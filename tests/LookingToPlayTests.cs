using System.Text.Json;
using Haruspis.Models;
using Haruspis.Services;
using SupabaseStandIn;

namespace Haruspis.Tests;

/// <summary>
/// Looking To Play's sender against the Supabase stand-in, whose Discord webhook sink records what
/// is posted.
/// </summary>
public sealed class LookingToPlayTests : IAsyncLifetime
{
    private static readonly LookingToPlayRequest Request = new("Age of Reach", "Keep Away", "2v2", "Steam");

    private readonly HttpClient _httpClient = new();
    private readonly Preferences _preferences = new();
    private int _saves;
    private StandInServer _server = null!;

    public async Task InitializeAsync() => _server = await StandInServer.StartAsync();

    public async Task DisposeAsync()
    {
        _httpClient.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task SendPostsTheRolePingWithModModeTeamSizeAndPlatform()
    {
        var supabase = await SignedInAsync();

        var result = await NewSender(supabase).SendAsync(Request);

        Assert.True(result.Sent, result.Message);
        using var message = JsonDocument.Parse(Assert.Single(_server.WebhookMessages));
        var content = message.RootElement.GetProperty("content").GetString()!;
        Assert.StartsWith("<@&200000000000000001>", content);
        Assert.All(new[] { "Age of Reach", "Keep Away", "2v2", "Steam" }, part => Assert.Contains(part, content));
        var roles = message.RootElement.GetProperty("allowed_mentions").GetProperty("roles");
        Assert.Equal("200000000000000001", Assert.Single(roles.EnumerateArray()).GetString());
        Assert.Equal(1, _saves);
        Assert.Equal(_preferences.LastLookingToPlaySentAtUtc, await supabase.GetLastLookingToPlaySentAtAsync());
    }

    [Fact]
    public async Task SendInsideTheCooldownIsRefusedAndPostsNothing()
    {
        var sender = NewSender(await SignedInAsync());
        Assert.True((await sender.SendAsync(Request)).Sent);
        var firstSentAt = _preferences.LastLookingToPlaySentAtUtc;

        var result = await sender.SendAsync(Request);

        Assert.False(result.Sent);
        Assert.Contains("cooldown", result.Message);
        Assert.Single(_server.WebhookMessages);
        Assert.Equal((1, firstSentAt), (_saves, _preferences.LastLookingToPlaySentAtUtc));
    }

    [Fact]
    public async Task CooldownFromTheBackendWinsWhenLaterThanTheLocalOne()
    {
        var supabase = await SignedInAsync();
        await supabase.SetLastLookingToPlaySentAtAsync(DateTimeOffset.UtcNow.AddMinutes(-5));
        _preferences.LastLookingToPlaySentAtUtc = DateTimeOffset.UtcNow.AddHours(-2);
        var sender = NewSender(supabase);

        await sender.SyncCooldownFromServerAsync();

        Assert.Equal(await supabase.GetLastLookingToPlaySentAtAsync(), _preferences.LastLookingToPlaySentAtUtc);
        Assert.InRange(sender.GetCooldownRemaining(), TimeSpan.FromMinutes(24), TimeSpan.FromMinutes(25));
        Assert.False((await sender.SendAsync(Request)).Sent);
        Assert.Empty(_server.WebhookMessages);
    }

    [Fact]
    public async Task WithoutAWebhookConfiguredNothingIsSentOrStored()
    {
        // Signed out, the stand-in's row security hides the webhook configuration.
        var result = await NewSender(NewSupabase()).SendAsync(Request);

        Assert.Equal((false, "No Looking To Play webhook is configured."), (result.Sent, result.Message));
        Assert.Empty(_server.WebhookMessages);
        Assert.Equal((0, null), (_saves, _preferences.LastLookingToPlaySentAtUtc));
    }

    private LookingToPlayService NewSender(ISupabaseService supabase) =>
        new(supabase, () => _preferences, () => _saves++, _httpClient);

    private SupabaseService NewSupabase() =>
        new(new SupabaseOptions { Url = _server.BaseUrl, AnonKey = _server.AnonKey }, new MemoryStorage(),
            async uri => (await _httpClient.GetAsync(uri)).EnsureSuccessStatusCode());

    private async Task<SupabaseService> SignedInAsync()
    {
        _server.SignInAs("player");
        var supabase = NewSupabase();
        await supabase.SignInWithDiscordAsync();
        return supabase;
    }

    /// <summary>Keeps the tokens in memory, since PasswordVault is Windows-only.</summary>
    private sealed class MemoryStorage() : SecureStorageService("Haruspis.Tests")
    {
        private readonly Dictionary<string, string> _values = new();
        public override void Save(string key, string value) => _values[key] = value;
        public override string? Get(string key) => _values.GetValueOrDefault(key);
        public override void Delete(string key) => _values.Remove(key);
    }
}
