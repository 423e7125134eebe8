namespace Haruspis.ViewModels;

/// <summary>
/// The main window's state: the section on show.
/// </summary>
public sealed class MainWindowViewModel
{
    public string ActiveSection { get; set; } = "home";
}
