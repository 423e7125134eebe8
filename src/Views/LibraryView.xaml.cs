using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

/// <summary>
/// Unified mod-library view.
/// </summary>
public sealed partial class LibraryView : Page
{
}
