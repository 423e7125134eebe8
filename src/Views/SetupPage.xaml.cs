/*
 * A user control that collects first-run choices: which games are played, the platform for the
 * first game, a mods folder, Discord status and update notices. LoadPreferences copies a
 * Preferences object into the controls, and the click handlers keep some of its fields in step as
 * the user clicks. Save_Click reads every control back into that object, marks the welcome as
 * seen, saves it through the preferences service, then raises SetupCompleted with it.
 * RefreshModsPathControls ties the Store radio to a fixed mods path and locks the path controls.
 */
using System;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Infrastructure.System;
using Haruspis.UI.Infrastructure.Paths;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis.Views;

public sealed partial class SetupPage : UserControl
{
    private readonly PreferencesService _preferencesService;
    private readonly FolderPickerService _folderPickerService = new();
    private readonly Window _ownerWindow;

    public SetupPage(PreferencesService preferencesService, Window ownerWindow)
    {
        InitializeComponent();
        _preferencesService = preferencesService;
        _ownerWindow = ownerWindow;
    }

    public Preferences Preferences { get; set; } = new();

    public event EventHandler<Preferences>? SetupCompleted;

    // This can be called after we construct, so run this sync.
    public void LoadPreferences(Preferences preferences)
    {
        Preferences = preferences;


        HaloWars1Button.IsChecked = Preferences.PlaysHaloWars1;
        HaloWars2Button.IsChecked = Preferences.PlaysHaloWars2;
        PlatformQuestion.Visibility = Preferences.PlaysHaloWars1 ? Visibility.Visible : Visibility.Collapsed;

        // Only exact matches check a radio, so an empty or unknown platform leaves both unchecked.
        PlatformStore.IsChecked = Preferences.HaloWars1Platform == "Microsoft Store";
        PlatformSteam.IsChecked = Preferences.HaloWars1Platform == "Steam";
        ModsPathBox.Text = Preferences.ModsPath;
        DiscordToggle.IsOn = Preferences.DiscordStatusEnabled;
        UpdateToggle.IsOn = Preferences.NotifyOnUpdate;
        // This runs last, so with Store checked the Store path replaces the ModsPath just put in
        // the box.
        RefreshModsPathControls();
    }

    private void HaloWars1Button_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate state counts as not played.
        Preferences.PlaysHaloWars1 = HaloWars1Button.IsChecked ?? false;
        PlatformQuestion.Visibility = Preferences.PlaysHaloWars1
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void HaloWars2Button_Click(object sender, RoutedEventArgs e)
    {
        Preferences.PlaysHaloWars2 = HaloWars2Button.IsChecked ?? false;
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        string? path = await _folderPickerService.PickFolderAsync(
            _ownerWindow,
            "Select a folder to store your installed mods.");

        // A cancelled or blank pick leaves the box as it was.
        if (!string.IsNullOrWhiteSpace(path))
        {
            ModsPathBox.Text = path;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every field is read again from the controls, so the saved state matches the screen even
        // if no click handler ran.
        Preferences.PlaysHaloWars1 = HaloWars1Button.IsChecked ?? false;
        Preferences.PlaysHaloWars2 = HaloWars2Button.IsChecked ?? false;
        Preferences.DiscordStatusEnabled = DiscordToggle.IsOn;
        Preferences.NotifyOnUpdate = UpdateToggle.IsOn;
        Preferences.ModsPath = ModsPathBox.Text;
        // Store wins if both radios are checked, and neither checked gives an empty string, which
        // LoadPreferences turns back into neither checked.
        Preferences.HaloWars1Platform = PlatformStore.IsChecked == true
            ? "Microsoft Store"
            : PlatformSteam.IsChecked == true
                ? "Steam"
                : string.Empty;
        Preferences.WelcomeSeen = true;

        // Saving comes before the event, so SetupCompleted handlers receive values that are
        // already stored.
        _preferencesService.Save(Preferences);
        SetupCompleted?.Invoke(this, Preferences);
    }

    private void PlatformRadio_Checked(object sender, RoutedEventArgs e)
    {
        RefreshModsPathControls();
    }

    private void RefreshModsPathControls()
    {
        // Store mode needs Store checked and Steam not checked, so Steam checked or both unchecked
        // leaves the box editable.
        bool isStore = PlatformStore.IsChecked == true && PlatformSteam.IsChecked != true;

        if (isStore)
        {
            // This overwrites any path that was typed or picked before.
            ModsPathBox.Text = ModsPathService.GetHaloWars1StoreLocalStatePath();
        }

        // Switching back to Steam re-enables the box but keeps the Store path text until it is
        // changed.
        ModsPathBox.IsEnabled = !isStore;
        BrowseButton.IsEnabled = !isStore;
        StorePathHint.Visibility = isStore ? Visibility.Visible : Visibility.Collapsed;
    }
}
