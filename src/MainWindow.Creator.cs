namespace Haruspis;

/// <summary>
/// MainWindow's part for the creator page, sign-in and moderation.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeCreator()
    {
    }
}
