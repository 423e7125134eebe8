/*
 * Runs one update check per controller instance through Velopack. The check is skipped when the
 * app is offline, has no feed URL, or was not installed by Velopack. Otherwise it checks the feed,
 * downloads a newer release while reporting progress through the status callbacks, and asks the
 * user before applying it and restarting. The UI is reached only through the delegates passed to
 * the constructor. Failures inside the check are logged and the status is hidden instead of being
 * rethrown.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using Velopack;

namespace Haruspis.UI.Shell.Controllers;

/// <summary>
/// Checks the Velopack update feed once per run, downloads a newer release with progress, and
/// applies it with a restart when the user agrees.
/// </summary>
internal sealed class AppUpdatesController
{
    private static readonly ILogger Logger = Log.ForContext<AppUpdatesController>();
    private readonly string? _feedUrl;
    private readonly Func<bool> _isOfflineMode;
    private readonly Action<string, int> _showStatus;
    private readonly Action _hideStatus;
    private readonly Func<string, Task<bool>> _confirmRestartAsync;
    /// <summary>
    /// Set on the first call even when that call is skipped or fails, so every later call returns
    /// at once for the life of this instance.
    /// </summary>
    private bool _checkRequested;

    /// <param name="showStatus">Message and percent; a negative percent means unknown progress.</param>
    /// <param name="confirmRestartAsync">Asked with the new version; true applies it and restarts.</param>
    public AppUpdatesController(
        string? feedUrl,
        Func<bool> isOfflineMode,
        Action<string, int> showStatus,
        Action hideStatus,
        Func<string, Task<bool>> confirmRestartAsync)
    {
        _feedUrl = feedUrl;
        _isOfflineMode = isOfflineMode;
        _showStatus = showStatus;
        _hideStatus = hideStatus;
        _confirmRestartAsync = confirmRestartAsync;
    }

    public void RequestAppUpdateCheck()
    {
        // The task is discarded so the caller does not wait, and errors inside the try block are
        // logged there.
        _ = CheckForAppUpdatesAsync();
    }

    public async Task CheckForAppUpdatesAsync()
    {
        if (_checkRequested)
        {
            return;
        }

        _checkRequested = true;
        if (_isOfflineMode() || string.IsNullOrWhiteSpace(_feedUrl))
        {
            Logger.Information("App update check skipped (offline or no feed URL)");
            return;
        }

        try
        {
            var manager = new UpdateManager(_feedUrl);
            if (!manager.IsInstalled)
            {
                Logger.Information("App update check skipped: the app was not installed by Velopack");
                return;
            }

            _showStatus("Checking for updates...", -1);
            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                _hideStatus();
                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            // Velopack passes the percent to the callback, and the message repeats the target
            // version, so version 1.2.0 at 40 percent shows "Downloading version 1.2.0..." with
            // 40.
            await manager.DownloadUpdatesAsync(update, percent => _showStatus($"Downloading version {version}...", percent));
            _hideStatus();
            if (await _confirmRestartAsync(version))
            {
                manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "App update check failed");
            _hideStatus();
        }
    }
}
