/*
 * Settings panel hosted in an owner window. LoadPreferences fills the controls, Save_Click saves
 * and raises PreferencesSaved, and Scan_Click raises ScanRequested with a normalized existing
 * folder. Both game flags and the Dark theme are forced on load and on save, whatever the earlier
 * values were. The Scan button is enabled only while the typed path is an existing directory.
 */
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Infrastructure.Paths;
using Haruspis.UI.Infrastructure.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

public sealed partial class SettingsPage : UserControl
{
	private readonly PreferencesService _preferencesService;
	/// <summary>
	/// Passed to the folder picker, which takes a Window rather than this control.
	/// </summary>
	private readonly Window _ownerWindow;
	private readonly FolderPickerService _folderPickerService = new();

	public event EventHandler<Preferences>? PreferencesSaved;
	public event EventHandler<string>? ScanRequested;
	public Preferences Preferences { get; private set; } = new();

	public SettingsPage(PreferencesService preferencesService, Window ownerWindow)
	{
		InitializeComponent();
		_preferencesService = preferencesService;
		_ownerWindow = ownerWindow;
	}

	public void LoadPreferences(Preferences preferences)
	{
		Preferences = preferences;
		Preferences.PlaysHaloWars1 = true;
		Preferences.PlaysHaloWars2 = true;

		ModsPathBox.Text = ModsPathService.Normalize(Preferences.ModsPath);
		DiscordToggle.IsOn = Preferences.DiscordStatusEnabled;
		UpdateToggle.IsOn = Preferences.NotifyOnUpdate;
		Preferences.Theme = "Dark";
		// Same mapping as the preferences window: unknown values select index 0, and "Discover"
		// shows as index 2.
		StartPageCombo.SelectedIndex = Preferences.PreferredStartPage switch
		{
			"Library" => 1,
			"Workshop" => 2,
			"Discover" => 2,
			_ => 0
		};
		AppVersionText.Text = $"Version {VersionInfoService.GetCurrentVersion()}";
		UpdateScanButtonState();
	}

	private async void Browse_Click(object sender, RoutedEventArgs e)
	{
		var folder = await _folderPickerService.PickFolderAsync(_ownerWindow);
		if (!string.IsNullOrWhiteSpace(folder))
		{
			ModsPathBox.Text = folder;
			UpdateScanButtonState();
		}
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		Preferences.PlaysHaloWars1 = true;
		Preferences.PlaysHaloWars2 = true;
		Preferences.DiscordStatusEnabled = DiscordToggle.IsOn;
		Preferences.NotifyOnUpdate = UpdateToggle.IsOn;
		Preferences.ModsPath = ModsPathService.Normalize(ModsPathBox.Text);
		// Writing the normalized path back raises TextChanged when it differs, which refreshes the
		// Scan button.
		ModsPathBox.Text = Preferences.ModsPath;
		Preferences.Theme = "Dark";
		Preferences.PreferredStartPage = StartPageCombo.SelectedIndex switch
		{
			1 => "Library",
			2 => "Workshop",
			_ => "Home"
		};
		_preferencesService.Save(Preferences);
		PreferencesSaved?.Invoke(this, Preferences);
	}

	private void ModsPathBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
	{
		UpdateScanButtonState();
	}

	private void Scan_Click(object sender, RoutedEventArgs e)
	{
		var modsPath = ModsPathService.Normalize(ModsPathBox.Text);
		ModsPathBox.Text = modsPath;

		// Checked again here because the folder may have gone after the button was enabled; in
		// that case the button is only disabled.
		if (Directory.Exists(modsPath))
		{
			ScanRequested?.Invoke(this, modsPath);
		}
		else
		{
			ScanButton.IsEnabled = false;
		}
	}

	private void UpdateScanButtonState()
	{
		ScanButton.IsEnabled = ModsPathService.IsExistingDirectory(ModsPathBox.Text);
	}
}
