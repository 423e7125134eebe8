/*
 * Edits a Preferences object in its own window. The Loaded handler copies its values into the
 * controls, and the click handlers keep the game flags and the reminder in step. Save_Click reads
 * every control back, saves through PreferencesService and closes the window. Callers must assign
 * Preferences before the root element loads, because the controls are filled only then. Choosing
 * the Microsoft Store platform replaces the mods path with a fixed store location and locks the
 * path box and Browse button.
 */
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Infrastructure.Paths;
using Haruspis.UI.Infrastructure.System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Haruspis.Views;

public sealed partial class PreferencesWindow : Window
{
	private readonly PreferencesService _preferencesService;
	private readonly FolderPickerService _folderPickerService = new();

	public Preferences Preferences { get; set; } = new();

	public PreferencesWindow(PreferencesService preferencesService)
	{
		InitializeComponent();
		_preferencesService = preferencesService;
		InitializeWindowSizing();

		if (Content is FrameworkElement rootElement)
		{
			// Filling the controls waits for Loaded, so named elements exist and a Preferences
			// assigned after construction is the one shown.
			rootElement.Loaded += PreferencesWindow_Loaded;
		}
	}

	private void PreferencesWindow_Loaded(object sender, RoutedEventArgs e)
	{
		HaloWars1Button.IsChecked = Preferences.PlaysHaloWars1;
		HaloWars2Button.IsChecked = Preferences.PlaysHaloWars2;
		PlatformQuestion.Visibility = Preferences.PlaysHaloWars1 ? Visibility.Visible : Visibility.Collapsed;
		PlatformStore.IsChecked = Preferences.HaloWars1Platform == "Microsoft Store";
		PlatformSteam.IsChecked = Preferences.HaloWars1Platform == "Steam";
		ModsPathBox.Text = Preferences.ModsPath;
		DiscordToggle.IsOn = Preferences.DiscordStatusEnabled;
		UpdateToggle.IsOn = Preferences.NotifyOnUpdate;
		GamesReminder.Visibility = Preferences.PlaysHaloWars1 || Preferences.PlaysHaloWars2
			? Visibility.Collapsed
			: Visibility.Visible;
		// Runs after ModsPathBox.Text is set, so a Store selection overwrites the saved path with
		// the store location.
		RefreshModsPathControls();
		// Unknown values fall to index 0; "Discover" selects index 2, which Save_Click writes back
		// as "Workshop".
		StartPageCombo.SelectedIndex = Preferences.PreferredStartPage switch
		{
			"Library" => 1,
			"Workshop" => 2,
			"Discover" => 2,
			_ => 0
		};
	}

	private void HaloWars1Button_Click(object sender, RoutedEventArgs e)
	{
		// Only a checked Halo Wars 1 shows the platform question; the reminder shows when neither
		// game is picked.
		Preferences.PlaysHaloWars1 = HaloWars1Button.IsChecked == true;
		PlatformQuestion.Visibility = Preferences.PlaysHaloWars1 ? Visibility.Visible : Visibility.Collapsed;
		UpdateReminder();
	}

	private void HaloWars2Button_Click(object sender, RoutedEventArgs e)
	{
		Preferences.PlaysHaloWars2 = HaloWars2Button.IsChecked == true;
		UpdateReminder();
	}

	private async void Browse_Click(object sender, RoutedEventArgs e)
	{
		var folder = await _folderPickerService.PickFolderAsync(this);
		if (!string.IsNullOrWhiteSpace(folder))
		{
			ModsPathBox.Text = folder;
		}
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		Preferences.PlaysHaloWars1 = HaloWars1Button.IsChecked == true;
		Preferences.PlaysHaloWars2 = HaloWars2Button.IsChecked == true;
		Preferences.DiscordStatusEnabled = DiscordToggle.IsOn;
		Preferences.NotifyOnUpdate = UpdateToggle.IsOn;
		Preferences.ModsPath = ModsPathBox.Text;
		// If neither radio is checked, an empty platform string is stored.
		Preferences.HaloWars1Platform = PlatformStore.IsChecked == true
			? "Microsoft Store"
			: PlatformSteam.IsChecked == true ? "Steam" : string.Empty;
		Preferences.PreferredStartPage = StartPageCombo.SelectedIndex switch
		{
			1 => "Library",
			2 => "Workshop",
			_ => "Home"
		};
		_preferencesService.Save(Preferences);
		Close();
	}

	private void PlatformRadio_Checked(object sender, RoutedEventArgs e)
	{
		RefreshModsPathControls();
	}

	private void InitializeWindowSizing()
	{
		var appWindow = GetAppWindow();
		if (appWindow == null)
		{
			return;
		}

		// Sets a fixed size of 900 by 750 pixels; this is skipped when no AppWindow is found.
		appWindow.Resize(new Windows.Graphics.SizeInt32(900, 750));
	}

	private AppWindow? GetAppWindow()
	{
		var hWnd = WindowNative.GetWindowHandle(this);
		var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
		return AppWindow.GetFromWindowId(windowId);
	}

	private void UpdateReminder()
	{
		GamesReminder.Visibility = Preferences.PlaysHaloWars1 || Preferences.PlaysHaloWars2
			? Visibility.Collapsed
			: Visibility.Visible;
	}

	private void RefreshModsPathControls()
	{
		// Store mode needs Store checked and Steam unchecked; switching to Steam re-enables the
		// box but keeps its current text.
		bool isStore = PlatformStore.IsChecked == true && PlatformSteam.IsChecked != true;
		if (isStore)
		{
			ModsPathBox.Text = ModsPathService.GetHaloWars1StoreLocalStatePath();
		}

		ModsPathBox.IsEnabled = !isStore;
		BrowseButton.IsEnabled = !isStore;
		StorePathHint.Visibility = isStore ? Visibility.Visible : Visibility.Collapsed;
	}
}
