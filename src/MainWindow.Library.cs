namespace Haruspis;

/// <summary>
/// MainWindow's part for the library's play, platform, uninstall, verify, pack, patch notes, mod updates and keyboard navigation.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeLibrary()
    {
    }
}
