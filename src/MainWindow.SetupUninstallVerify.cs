/*
 * Adds a game menu item model and three window flows: first-run setup, mod uninstall and checking
 * a selected mod's files. Each flow talks to the user through themed dialogs and hands the real
 * work to the window's preferences, install and manifest checksum services. Setup waits until the
 * setup window closes, then reloads preferences before asking for an app update check. Uninstall
 * removes files off the UI thread and updates the menu, installed list and selection only after
 * removal succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Serilog;
using Serilog.Events;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT;

namespace Haruspis;

public class GameMenuItem
{
    public string Name { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public List<ModEntry> Mods { get; set; } = new();
    public bool HasUpdate { get; set; }

    /// <summary>
    /// Returns Name unchanged.
    /// </summary>
    public string DisplayName => Name;
}

public sealed partial class MainWindow
{
    private enum ScanResult { InvalidPath, Failed, Empty, Updated }

    public async Task EnsureFirstRunSetupAsync()
    {
        var welcomeDialog = CreateThemedDialog();
        welcomeDialog.Title = "Welcome to Haruspis";
        welcomeDialog.Content = "Thanks for using Haruspis! We can see this is the first time using us, would you like to take a quick setup?";
        welcomeDialog.PrimaryButtonText = "Yes";
        welcomeDialog.CloseButtonText = "No";

        var welcomeResult = await welcomeDialog.ShowAsync();

        if (welcomeResult == ContentDialogResult.Primary)
        {
            // Set only while the setup window is open; cleared once the reloaded preferences are
            // applied.
            _setupInProgress = true;
            var setupWindow = new SetupWindow(_preferencesService)
            {
                Preferences = _preferences
            };

            // Turns the setup window's Closed event into an awaitable task; TrySetResult ignores
            // any later Closed events.
            var closedTcs = new TaskCompletionSource();
            setupWindow.Closed += (_, _) => closedTcs.TrySetResult();
            setupWindow.Activate();

            await closedTcs.Task;
            // Setup writes through the service, so the in-memory copy is stale and must be
            // reloaded and applied before anything reads it.
            ApplyPreferences(_preferencesService.Load());
            _setupInProgress = false;
            RequestAppUpdateCheck();
        }
        else
        {
            // Declining still records WelcomeSeen and saves it right away, because no setup window
            // runs on this path to save anything.
            _preferences.WelcomeSeen = true;
            _preferencesService.Save(_preferences);
            RequestAppUpdateCheck();
        }
    }

    private async Task UninstallModAsync(ModEntry mod)
    {
        // The base game is rejected before the confirmation dialog, so the user is never asked to
        // confirm an uninstall that cannot happen.
        if (IsBaseGame(mod))
        {
            var baseGameNotice = CreateThemedDialog();
            baseGameNotice.Title = "Base game";
            baseGameNotice.Content = "The base game cannot be uninstalled from Haruspis.";
            baseGameNotice.CloseButtonText = "OK";
            await baseGameNotice.ShowAsync();
            return;
        }

        var confirm = CreateThemedDialog();
        confirm.Title = "Uninstall mod";
        confirm.Content = $"Are you sure you want to uninstall {mod.Name}?";
        confirm.PrimaryButtonText = "Uninstall";
        confirm.CloseButtonText = "Cancel";

        var result = await confirm.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Uses the persisted installed entry with the same Id when one exists, otherwise the
        // passed object.
        var modToUninstall = _preferences.InstalledMods.FirstOrDefault(m => m.Id == mod.Id) ?? mod;

        try
        {
            // Task.Run keeps the removal off the UI thread, and await rethrows its exception into
            // the catch below.
            await Task.Run(() => _installService.RemoveInstall(modToUninstall));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to uninstall mod {ModId}", modToUninstall.Id);
            var uninstallFailDialog = CreateThemedDialog();
            uninstallFailDialog.Title = "Uninstall failed";
            uninstallFailDialog.Content = $"Haruspis could not uninstall {modToUninstall.Name}. Please try again.";
            uninstallFailDialog.CloseButtonText = "OK";
            await uninstallFailDialog.ShowAsync();
            return;
        }

        // Menu, installed list and selection are changed only after removal succeeds; a failure
        // returns above and leaves them as they were.
        RemoveModFromMenu(modToUninstall.Id);
        RemoveInstalledMod(modToUninstall.Id);

        // Clears the selection only when the removed mod was the one selected.
        if (_selectedMod?.Id == modToUninstall.Id)
        {
            UpdateSelectedMod(null);
        }

        await RefreshWorkshopAsync(false);
    }

    /// <summary>
    /// As an async void handler its exceptions reach no caller, so every failure after the early
    /// checks is caught below and shown to the user.
    /// </summary>
    private async void VerifySelectedButton_Click(object? sender, RoutedEventArgs? e)
    {
        if (_selectedMod is null)
        {
            await ShowManifestChecksumDialogAsync("Select a mod before verifying.");
            return;
        }

        // A mod counts as installed locally only when it has a non-blank install path that exists
        // as a directory.
        if (string.IsNullOrWhiteSpace(_selectedMod.InstallPath) ||
            !Directory.Exists(_selectedMod.InstallPath))
        {
            await ShowManifestChecksumDialogAsync("This mod is not installed locally.");
            return;
        }

        try
        {
            var progressDialog = CreateThemedDialog();
            progressDialog.Title = "Verifying mod files";
            var progressPanel = new StackPanel { Spacing = 12 };
            progressPanel.Children.Add(new TextBlock { Text = "Generating checksum report..." });
            progressPanel.Children.Add(new ProgressRing { IsActive = true, Width = 36, Height = 36 });
            progressDialog.Content = progressPanel;
            progressDialog.CloseButtonText = "Hide";
            // ShowAsync is not awaited here, so the dialog stays open while the report is built
            // below.
            var progressDialogTask = progressDialog.ShowAsync();

            ModChecksumReport report;
            try
            {
                report = await _manifestChecksumService.BuildModReportAsync(_selectedMod);
            }
            finally
            {
                // Hide is called even if the user already closed the dialog with "Hide", or the
                // report failed; the shown task is awaited before the next dialog opens.
                progressDialog.Hide();
                await progressDialogTask;
            }

            // Runs only after the report was built and the progress dialog has closed; any
            // exception from either goes to the catch below.
            await ShowModVerificationDialogAsync(report);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to generate mod verification data");
            await ShowManifestChecksumDialogAsync($"Failed to generate verification data: {ex.Message}");
        }
    }
}
