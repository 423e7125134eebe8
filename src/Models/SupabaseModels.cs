/*
 * Data shapes for Supabase sign-in: a session held locally, plus profile and user records whose
 * JSON attributes map the service's snake_case field names onto C# properties.
 */
using System.Text.Json.Serialization;

namespace Haruspis.Models;

/// <summary>
/// Carries no JSON name attributes, so any serializer sees the C# property names.
/// </summary>
public class SupabaseSession
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public Guid? UserId { get; set; }
    public bool IsModerator { get; set; }
}

public class SupabaseProfile
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;
    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }
    [JsonPropertyName("discord_user_id")]
    public string? DiscordUserId { get; set; }
    /// <summary>
    /// Nullable, so a missing is_banned field reads as null, distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("is_banned")]
    public bool? IsBanned { get; set; }
}

public class SupabaseUser
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
    [JsonPropertyName("email")]
    public string? Email { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so metadata of any shape can be inspected; an absent field leaves
    /// it at default, with ValueKind Undefined.
    /// </summary>
    [JsonPropertyName("app_metadata")]
    public System.Text.Json.JsonElement AppMetadata { get; set; }
    [JsonPropertyName("user_metadata")]
    public System.Text.Json.JsonElement UserMetadata { get; set; }
}
