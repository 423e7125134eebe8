/*
 * An empty user control that only loads its XAML-defined content.
 */
using Haruspis.Models;
using Haruspis.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

public sealed partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }
}
