namespace Haruspis.ViewModels;

/// <summary>
/// The workshop's filter, sort and hide-installed choices, which WorkshopCoordinator applies.
/// </summary>
public sealed class WorkshopViewModel
{
    public string SelectedFilter { get; set; } = "All";
    public string SelectedSortMode { get; set; } = "Sort by Game";
    public bool HideInstalled { get; set; }
}
