namespace Haruspis;

/// <summary>
/// MainWindow's part for Looking To Play, live players on the selected mod and the Discord status.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeLookingToPlay()
    {
    }
}
