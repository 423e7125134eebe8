/*
 * Program entry point. It parses command-line arguments into runtime options and starts logging at
 * the chosen level. It then runs the Velopack bootstrap unless offline mode is set, and starts the
 * WinUI application on this STA thread. A failure in the bootstrap is logged as a warning and does
 * not stop startup.
 */
using System;
using System.Threading;
using Haruspis.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;
using Velopack;

namespace Haruspis;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var options = RuntimeOptionsParser.Parse(args);
        LoggingService.Initialize(options.LogLevel);
        Log.Information(
            "Startup options: Environment={Environment}; LogLevel={LogLevel}; OfflineMode={OfflineMode}",
            options.EnvironmentName,
            options.LogLevel,
            options.OfflineMode);

        if (!options.OfflineMode)
        {
            try
            {
                VelopackApp.Build()
                    .SetLogger(new VelopackLoggerAdapter(Log.ForContext("SourceContext", "Velopack")))
                    .Run();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Velopack initialization failed; continuing without update bootstrapper.");
            }
        }
        else
        {
            Log.Warning("Offline mode enabled. Velopack bootstrap is disabled.");
        }

        Application.Start(_ =>
        {
            // Installs a dispatcher-backed synchronization context so awaits on the UI thread
            // resume on it. The options are published before App's constructor reads them.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            App.StartupOptions = options;
            new App();
        });
    }
}
