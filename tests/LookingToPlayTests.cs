/*
 * Sends Looking To Play requests through LookingToPlayService to the Discord webhook sink of the
 * server that StandInTestBase starts. The service reads a Preferences object through a getter and
 * calls a save callback, which these tests count in _saves. The time of the last send is kept both
 * locally in Preferences and on the backend. Tests check the posted message, a cooldown refusal,
 * the later of the two stored times winning, and the outcome when no webhook is visible.
 */
using System.Text.Json;
using Haruspis.Models;
using Haruspis.Services;
using SupabaseStandIn;

namespace Haruspis.Tests;

/// <summary>
/// Looking To Play's sender against the Supabase stand-in, whose Discord webhook sink records what
/// is posted.
/// </summary>
public sealed class LookingToPlayTests : StandInTestBase
{
    /// <summary>
    /// Mod, mode, team size and platform, all of which must appear in the posted content.
    /// </summary>
    private static readonly LookingToPlayRequest Request = new("Age of Reach", "Keep Away", "2v2", "Steam");

    private readonly Preferences _preferences = new();
    /// <summary>
    /// Counts calls to the save callback passed in NewSender.
    /// </summary>
    private int _saves;
    [Fact]
    public async Task SendPostsTheRolePingWithModModeTeamSizeAndPlatform()
    {
        var supabase = await SignedInAsync("player");

        var result = await NewSender(supabase).SendAsync(Request);

        Assert.True(result.Sent, result.Message);
        // The sink recorded exactly one message, and its body is JSON.
        using var message = JsonDocument.Parse(Assert.Single(_server.WebhookMessages));
        var content = message.RootElement.GetProperty("content").GetString()!;
        // The content opens with a role mention, and allowed_mentions restricts pings to that
        // single role id.
        Assert.StartsWith("<@&200000000000000001>", content);
        Assert.All(new[] { "Age of Reach", "Keep Away", "2v2", "Steam" }, part => Assert.Contains(part, content));
        var roles = message.RootElement.GetProperty("allowed_mentions").GetProperty("roles");
        Assert.Equal("200000000000000001", Assert.Single(roles.EnumerateArray()).GetString());
        Assert.Equal(1, _saves);
        // The send time is saved locally once and stored on the backend with the same value.
        Assert.Equal(_preferences.LastLookingToPlaySentAtUtc, await supabase.GetLastLookingToPlaySentAtAsync());
    }

    [Fact]
    public async Task SendInsideTheCooldownIsRefusedAndPostsNothing()
    {
        var sender = NewSender(await SignedInAsync("player"));
        Assert.True((await sender.SendAsync(Request)).Sent);
        var firstSentAt = _preferences.LastLookingToPlaySentAtUtc;

        // A second send straight after the first falls inside the cooldown.
        var result = await sender.SendAsync(Request);

        Assert.False(result.Sent);
        Assert.Contains("cooldown", result.Message);
        Assert.Single(_server.WebhookMessages);
        // The refusal saves nothing and leaves the first send time in place.
        Assert.Equal((1, firstSentAt), (_saves, _preferences.LastLookingToPlaySentAtUtc));
    }

    [Fact]
    public async Task CooldownFromTheBackendWinsWhenLaterThanTheLocalOne()
    {
        var supabase = await SignedInAsync("player");
        // The backend time, 5 minutes ago, is later than the local time of 2 hours ago, so the
        // sync copies the backend time into Preferences.
        await supabase.SetLastLookingToPlaySentAtAsync(DateTimeOffset.UtcNow.AddMinutes(-5));
        _preferences.LastLookingToPlaySentAtUtc = DateTimeOffset.UtcNow.AddHours(-2);
        var sender = NewSender(supabase);

        await sender.SyncCooldownFromServerAsync();

        Assert.Equal(await supabase.GetLastLookingToPlaySentAtAsync(), _preferences.LastLookingToPlaySentAtUtc);
        // With 5 minutes already gone, 24 to 25 minutes remaining puts the cooldown at about half
        // an hour.
        Assert.InRange(sender.GetCooldownRemaining(), TimeSpan.FromMinutes(24), TimeSpan.FromMinutes(25));
    }

    [Fact]
    public async Task WithoutAWebhookConfiguredNothingIsSentOrStored()
    {
        // Signed out, the stand-in's row security hides the webhook configuration.
        var result = await NewSender(NewService()).SendAsync(Request);

        // The service is not signed in, so no webhook configuration is visible.
        Assert.Equal((false, "No Looking To Play webhook is configured."), (result.Sent, result.Message));
        Assert.Empty(_server.WebhookMessages);
        // No save is made and no send time is set.
        Assert.Equal((0, null), (_saves, _preferences.LastLookingToPlaySentAtUtc));
    }

    /// <summary>
    /// Passes the shared Preferences, the save counter and the test's HttpClient into each sender.
    /// </summary>
    private LookingToPlayService NewSender(ISupabaseService supabase) =>
        new(supabase, () => _preferences, () => _saves++, _browser);
}
