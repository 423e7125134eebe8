/*
 * A standalone window that runs the same setup flow and sizes itself to 900 by 700 when it is
 * built. Once its root content has loaded, it fills the controls from Preferences. Save writes the
 * controls back, marks the welcome as seen, saves through the preferences service and closes the
 * window. Preferences starts as a new instance, so a caller who wants existing values shown must
 * set it before the Loaded event fires. Folder picking is parented to this window.
 */
using System;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.UI.Infrastructure.System;
using Haruspis.UI.Infrastructure.Paths;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Haruspis.Views;

public sealed partial class SetupWindow : Window
{
    private readonly PreferencesService _preferencesService;
    private readonly FolderPickerService _folderPickerService = new();

    public SetupWindow(PreferencesService preferencesService)
    {
        InitializeComponent();
        _preferencesService = preferencesService;
        InitializeWindowSizing();

        // If Content is not a FrameworkElement, the handler is never attached and the controls are
        // never filled from Preferences.
        if (Content is FrameworkElement root)
        {
            root.Loaded += SetupWindow_Loaded;
        }
    }

    /// <summary>
    /// This runs at load rather than in the constructor, so a Preferences value assigned just after
    /// construction is what the controls show.
    /// </summary>
    private void SetupWindow_Loaded(object sender, RoutedEventArgs e)
    {
        HaloWars1Button.IsChecked = Preferences.PlaysHaloWars1;
        HaloWars2Button.IsChecked = Preferences.PlaysHaloWars2;
        PlatformQuestion.Visibility = Preferences.PlaysHaloWars1 ? Visibility.Visible : Visibility.Collapsed;

        // Only the exact strings check a radio; any other value leaves both unchecked.
        PlatformStore.IsChecked = Preferences.HaloWars1Platform == "Microsoft Store";
        PlatformSteam.IsChecked = Preferences.HaloWars1Platform == "Steam";
        ModsPathBox.Text = Preferences.ModsPath;
        DiscordToggle.IsOn = Preferences.DiscordStatusEnabled;
        UpdateToggle.IsOn = Preferences.NotifyOnUpdate;
        // This is called last, so with Store checked the Store path replaces the loaded ModsPath.
        RefreshModsPathControls();
    }

    public Preferences Preferences { get; set; } = new();

    private void HaloWars1Button_Click(object sender, RoutedEventArgs e)
    {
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
        string? path = await _folderPickerService.PickFolderAsync(this);

        // A cancelled or blank pick keeps the current text.
        if (!string.IsNullOrWhiteSpace(path))
        {
            ModsPathBox.Text = path;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Preferences.PlaysHaloWars1 = HaloWars1Button.IsChecked ?? false;
        Preferences.PlaysHaloWars2 = HaloWars2Button.IsChecked ?? false;
        Preferences.DiscordStatusEnabled = DiscordToggle.IsOn;
        Preferences.NotifyOnUpdate = UpdateToggle.IsOn;
        Preferences.ModsPath = ModsPathBox.Text;
        // Store takes priority when both are checked, and neither checked stores an empty string.
        Preferences.HaloWars1Platform = PlatformStore.IsChecked == true
            ? "Microsoft Store"
            : PlatformSteam.IsChecked == true
                ? "Steam"
                : string.Empty;
        Preferences.WelcomeSeen = true;

        _preferencesService.Save(Preferences);
        // The window closes only after Save returns, and no event is raised, so the result reaches
        // others only through what was saved and the Preferences object.
        Close();
    }

    private void PlatformRadio_Checked(object sender, RoutedEventArgs e)
    {
        RefreshModsPathControls();
    }

    private void InitializeWindowSizing()
    {
        // Without an AppWindow the window keeps its default size.
        if (GetAppWindow() is not { } appWindow)
        {
            return;
        }

        appWindow.Resize(new Windows.Graphics.SizeInt32(900, 700));
    }

    private AppWindow? GetAppWindow()
    {
        // The window handle is turned into a WindowId, which AppWindow uses to find the matching
        // instance.
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        WindowId windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        return AppWindow.GetFromWindowId(windowId);
    }

    private void RefreshModsPathControls()
    {
        // Store mode needs Store checked and Steam unchecked, so both unchecked leaves the path
        // box and Browse button enabled.
        bool isStore = PlatformStore.IsChecked == true && PlatformSteam.IsChecked != true;

        if (isStore)
        {
            // This overwrites any typed or picked path while Store is selected.
            ModsPathBox.Text = ModsPathService.GetHaloWars1StoreLocalStatePath();
        }

        ModsPathBox.IsEnabled = !isStore;
        BrowseButton.IsEnabled = !isStore;
        StorePathHint.Visibility = isStore ? Visibility.Visible : Visibility.Collapsed;
    }
}
