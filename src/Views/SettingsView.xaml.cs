/*
 * Hosts the settings markup; its constructor only loads the XAML component.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

public sealed partial class SettingsView : UserControl
{
	public SettingsView()
	{
		InitializeComponent();
	}
}
