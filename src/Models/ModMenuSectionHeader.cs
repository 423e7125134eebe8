namespace Haruspis.Models;

/// <summary>
/// A game's heading in the library sidebar; not selectable.
/// </summary>
public sealed class ModMenuSectionHeader
{
    public string Title { get; set; } = string.Empty;
    public bool HasUpdate { get; set; }

    public string UpdateBadge => HasUpdate ? "Update" : string.Empty;
}
