using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Haruspis.Models;
using Haruspis.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Haruspis;

/// <summary>
/// MainWindow's part for the workshop's refresh, filter, download and install, and the mods-folder scan.
/// </summary>
public sealed partial class MainWindow
{
    private bool _workshopAvailable;
    private bool _isWorkshopImagesLoading;
    private int _workshopImagesExpected;
    private int _workshopImagesLoaded;
    private bool _workshopAnimationPlayed;
    private bool _loggedFirstWorkshopImage;
    private readonly Stopwatch _workshopImageLoadStopwatch = new();

    /// <summary>
    /// Called once from the constructor, after the shared services exist: wires this part's
    /// events.
    /// </summary>
    private void InitializeWorkshop()
    {
        _workshopViewModel.SelectedFilter = _preferences.WorkshopSelectedFilter;
        _workshopViewModel.SelectedSortMode = _preferences.WorkshopSelectedSortMode;
        _workshopViewModel.HideInstalled = _preferences.WorkshopHideInstalled;

        // The choices are stored in the view model (which the coordinator reads) and in the
        // preferences, then the filter runs again.
        void BindChoice(string name, string[] choices, string selected, Action<string> store)
        {
            if (WorkshopView.FindName(name) is not ComboBox combo)
            {
                return;
            }

            combo.ItemsSource = choices;
            combo.SelectedItem = choices.Contains(selected) ? selected : choices[0];
            combo.SelectionChanged += (_, _) =>
            {
                store(combo.SelectedItem as string ?? choices[0]);
                SavePreferences();
                _workshopCoordinator.ApplyWorkshopFilter();
            };
        }

        BindChoice("WorkshopFilter", ["All", "Halo Wars 1", "Halo Wars 2"], _workshopViewModel.SelectedFilter,
            value => _preferences.WorkshopSelectedFilter = _workshopViewModel.SelectedFilter = value);
        BindChoice("WorkshopSort", ["Sort by Game", "Sort by Name", "Sort by Size"], _workshopViewModel.SelectedSortMode,
            value => _preferences.WorkshopSelectedSortMode = _workshopViewModel.SelectedSortMode = value);

        if (WorkshopView.FindName("HideInstalledToggle") is CheckBox hideInstalled)
        {
            hideInstalled.IsChecked = _workshopViewModel.HideInstalled;
            RoutedEventHandler onToggled = (_, _) =>
            {
                _preferences.WorkshopHideInstalled = _workshopViewModel.HideInstalled = hideInstalled.IsChecked == true;
                SavePreferences();
                _workshopCoordinator.ApplyWorkshopFilter();
            };
            hideInstalled.Checked += onToggled;
            hideInstalled.Unchecked += onToggled;
        }

        _workshopCoordinator.WorkshopRefreshed += (_, result) => RunOnUiThread(() => OnWorkshopRefreshed(result));
        _workshopCoordinator.WorkshopFilterApplied += (_, result) => RunOnUiThread(() => OnWorkshopFilterApplied(result));
        WorkshopView.RefreshRequested += async (_, _) => await RefreshWorkshopAsync(false);
        WorkshopView.DiscoverDownloadRequested += WorkshopView_DiscoverDownloadRequested;
        WorkshopView.WorkshopImageLoaded += WorkshopImage_ImageOpened;
        WorkshopView.WorkshopImageFailed += WorkshopImage_ImageFailed;

        if (!IsOfflineMode)
        {
            _workshopCoordinator.InitializeWorkshopTimer(new DispatcherTimer(), () => RefreshWorkshopAsync(false));
        }
    }

    /// <summary>
    /// Loads the workshop list from the backend; offline it only says that the workshop is off.
    /// </summary>
    private async Task RefreshWorkshopAsync(bool fromStartup)
    {
        if (IsOfflineMode)
        {
            SetStatus("Offline mode: the workshop is not available.");
            return;
        }

        await _workshopCoordinator.RefreshWorkshopAsync(fromStartup);
    }

    private void OnWorkshopRefreshed(WorkshopRefreshResult result)
    {
        // A configuration issue or an error still opens the section, so that it can say why it is
        // empty.
        _workshopAvailable = result.IsAvailable || result.HasConfigurationIssue || result.HasError;
        SetStatus(result.StatusText);

        foreach (var mod in result.Mods.Where(m => _preferences.InstalledMods.Any(i => i.Id == m.Id)))
        {
            mod.SetInstalled(true);
        }

        SyncInstalledVersionsAndUpdates();
        // The library's base entries come from the workshop list.
        BuildMenu(true);

        if (WorkshopView.FindName("WorkshopMessage") is TextBlock message)
        {
            message.Text = result.HasError
                ? "The workshop could not be loaded. Check your connection and press Refresh."
                : result.HasConfigurationIssue || result.ModCount == 0 ? result.StatusText : string.Empty;
            message.Visibility = message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnWorkshopFilterApplied(WorkshopFilterResult result)
    {
        if (WorkshopView.FindName("DiscoverList") is GridView discoverList)
        {
            discoverList.ItemsSource = result.Mods;
        }

        // Each card has a banner and an icon image, and each reports once, opened or failed. Only
        // about a screen of cards is realized at first, so at most that many are waited for.
        _isWorkshopImagesLoading = result.Mods.Count > 0;
        _workshopImagesExpected = Math.Min(result.Mods.Count, 12) * 2;
        _workshopImagesLoaded = 0;
        _workshopAnimationPlayed = false;
        _loggedFirstWorkshopImage = false;
        _workshopImageLoadStopwatch.Restart();
        UpdateWorkshopLoadingState();
    }

    /// <summary>
    /// The card's Download button: downloads the release and installs it into the mods folder, or
    /// updates an installed mod that has a newer release.
    /// </summary>
    private async void WorkshopView_DiscoverDownloadRequested(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ModEntry entry
            || entry.DownloadProgress > 0 && entry.DownloadProgress < 100)
        {
            return;
        }

        if (entry.IsInstalled)
        {
            if (entry.HasUpdate)
            {
                await PerformUpdateAsync(_preferences.InstalledMods.FirstOrDefault(m => m.Id == entry.Id) ?? entry);
            }

            return;
        }

        if (string.IsNullOrWhiteSpace(_preferences.ModsPath))
        {
            await ShowFriendlyDialogAsync("Choose a mods folder", "Choose a mods folder in Settings before downloading mods.");
            await NavigateToSectionAsync("settings");
            return;
        }

        _navigationLocked = true;
        SetStatus($"Downloading {entry.DisplayName}...");
        try
        {
            entry.InstallPath = await new ModDownloadService(_httpClient).DownloadAndInstallAsync(
                _installService, entry, _preferences.ModsPath, _preferences.HaloWars1Platform,
                new Progress<double>(entry.SetDownloadProgress), CancellationToken.None);
            PersistInstalledMod(entry);
            AddInstalledModToMenu(entry);
            entry.SetInstalled(true);
            SetStatus($"Installed {entry.DisplayName}");

            if (_workshopViewModel.HideInstalled)
            {
                _workshopCoordinator.ApplyWorkshopFilter();
            }

            if (!IsOfflineMode && Guid.TryParse(entry.Id, out var modId))
            {
                try
                {
                    await _supabaseService.RecordModClickAsync(modId);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Could not record the download of mod {ModId}", entry.Id);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to download and install mod {ModId}", entry.Id);
            entry.InstallPath = string.Empty;
            SetStatus($"Could not install {entry.DisplayName}");
            await ShowDownloadErrorDialogAsync($"Haruspis could not install {entry.DisplayName}. {ex.Message}");
        }
        finally
        {
            entry.SetDownloadProgress(0);
            _navigationLocked = false;
        }
    }

    /// <summary>
    /// Settings' Scan: records the mods found in the folder that are not installed yet.
    /// </summary>
    private async Task ScanModsFolderAsync(string folder)
    {
        var found = 0;
        ScanResult result;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            result = ScanResult.InvalidPath;
        }
        else
        {
            try
            {
                var mods = await _localModScanner.ScanAsync(folder, _workshopCoordinator.WorkshopMods.ToList(), _preferences.InstalledMods.ToList());
                foreach (var mod in mods)
                {
                    PersistInstalledMod(mod);
                    _workshopCoordinator.WorkshopMods.FirstOrDefault(w => w.Id == mod.Id)?.SetInstalled(true);
                }

                found = mods.Count;
                BuildMenu(true);
                result = found > 0 ? ScanResult.Updated : ScanResult.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Scanning the mods folder {Folder} failed", folder);
                result = ScanResult.Failed;
            }
        }

        await ShowScanCompleteDialogAsync(result switch
        {
            ScanResult.InvalidPath => "The mods folder could not be found. Choose an existing folder and scan again.",
            ScanResult.Failed => "The scan could not finish. Check the folder's permissions and try again.",
            ScanResult.Empty => "The scan found 0 new mods; your library is up to date.",
            _ => $"The scan found {found} new mod{(found == 1 ? string.Empty : "s")} and added {(found == 1 ? "it" : "them")} to your library.",
        });
    }
}
