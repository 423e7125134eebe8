namespace Haruspis.Services;

/// <summary>
/// The Supabase section of appsettings: the project URL, its anon key, and the GUIDs of the games
/// (hw1, hw2) and platforms (steam, msstore) by code.
/// </summary>
public sealed class SupabaseOptions
{
    public string Url { get; set; } = string.Empty;
    public string AnonKey { get; set; } = string.Empty;

    /// <summary>False while the anon key is blank or still the appsettings placeholder.</summary>
    public bool HasAnonKey => !string.IsNullOrWhiteSpace(AnonKey)
        && !AnonKey.Contains("YOUR_SUPABASE_ANON_KEY", StringComparison.OrdinalIgnoreCase);
    public Dictionary<string, string> GameIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> PlatformIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
