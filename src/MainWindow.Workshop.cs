namespace Haruspis;

/// <summary>
/// MainWindow's part for the workshop's refresh, filter, download and install, and the mods-folder scan.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeWorkshop()
    {
    }
}
