/*
 * Shows a mod preview bound to a ModPreviewViewModel, loading the public view first and reloading
 * whenever the public toggle changes. Install opens the mod's latest download URL externally.
 */
using Haruspis.Services;
using Haruspis.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Haruspis.UI.Infrastructure.System;

namespace Haruspis.Views;

public sealed partial class PreviewWindow : Window
{
	private readonly ModPreviewViewModel _viewModel;
	private readonly ISupabaseService _supabaseService;
	private readonly Guid _modId;

	public PreviewWindow(
		ISupabaseService supabaseService,
		Guid modId)
	{
		InitializeComponent();

		_supabaseService = supabaseService;
		_modId = modId;

		_viewModel = new ModPreviewViewModel(_supabaseService);
		Root.DataContext = _viewModel;

		// Started without awaiting, so the constructor returns at once.
		_ = _viewModel.LoadAsync(modId, true, CancellationToken.None);
		PublicToggle.IsOn = true;
	}

	private async void PublicToggle_Toggled(object sender, RoutedEventArgs e)
	{
		bool showPublic = PublicToggle.IsOn;
		await _viewModel.LoadAsync(_modId, showPublic, CancellationToken.None);
	}

	private void Install_Click(object sender, RoutedEventArgs e)
	{
		if (_viewModel.Mod == null || string.IsNullOrWhiteSpace(_viewModel.Mod.LatestDownloadUrl))
		{
			return;
		}

		// A malformed URL makes the Uri constructor throw, and the exception is swallowed, so the
		// click does nothing.
		try
		{
			_ = ExternalUriLauncher.LaunchAsync(new Uri(_viewModel.Mod.LatestDownloadUrl));
		}
		catch
		{
		}
	}
}
