using System.Diagnostics;
using Haruspis.Services;
using Serilog;

namespace Haruspis.Platform;

/// <summary>
/// Starts a game through its store client and watches the game's process: when the process ends,
/// the session's length is added to the mod's play time.
/// </summary>
public sealed class GameLauncher
{
    private static readonly ILogger Logger = Log.ForContext<GameLauncher>();

    private readonly PlaytimeService _playtimeService;
    private readonly Action<string> _start;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _startTimeout;

    /// <summary>
    /// start opens a launch target (the shell by default); the game's process is looked for every
    /// pollInterval until startTimeout has passed.
    /// </summary>
    public GameLauncher(PlaytimeService playtimeService, Action<string>? start = null, TimeSpan? pollInterval = null, TimeSpan? startTimeout = null)
    {
        _playtimeService = playtimeService;
        _start = start ?? (target => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }));
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(1);
        _startTimeout = startTimeout ?? TimeSpan.FromMinutes(3);
    }

    /// <summary>
    /// The Microsoft Store target (shell:AppsFolder\app id) when the platform names the store,
    /// otherwise Steam's run URL.
    /// </summary>
    public static string BuildLaunchTarget(string? platform, string? steamAppId, string? storeAppUserModelId)
    {
        return ModInstallService.IsStorePlatform(platform)
            ? $"shell:AppsFolder\\{storeAppUserModelId}"
            : $"steam://rungameid/{steamAppId}";
    }

    /// <summary>
    /// Starts the game, waits for one of its processes to appear and then to exit, and adds the
    /// time between the two to modId's play time. Returns that length, or null when no process
    /// appeared in time.
    /// </summary>
    public async Task<TimeSpan?> PlayAsync(string modId, string launchTarget, IReadOnlyCollection<string> processNames, CancellationToken cancellationToken = default)
    {
        Logger.Information("Starting {Target} for mod {ModId}", launchTarget, modId);
        _start(launchTarget);

        var waited = Stopwatch.StartNew();
        Process? process;
        while ((process = FindProcess(processNames)) == null)
        {
            if (waited.Elapsed >= _startTimeout)
            {
                Logger.Warning("No game process ({Names}) appeared within {Timeout}", string.Join(", ", processNames), _startTimeout);
                return null;
            }

            await Task.Delay(_pollInterval, cancellationToken);
        }

        var session = Stopwatch.StartNew();
        using (process)
        {
            await process.WaitForExitAsync(cancellationToken);
        }

        var length = session.Elapsed;
        Logger.Information("Game process exited after {Length} for mod {ModId}", length, modId);
        _playtimeService.AddPlaySession(modId, length);
        return length;
    }

    private static Process? FindProcess(IEnumerable<string> processNames)
    {
        foreach (var name in processNames)
        {
            var found = Process.GetProcessesByName(name);
            if (found.Length > 0)
            {
                foreach (var other in found.Skip(1))
                {
                    other.Dispose();
                }

                return found[0];
            }
        }

        return null;
    }
}
