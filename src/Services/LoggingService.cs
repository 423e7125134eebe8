/*
 * Sets up the global Serilog logger once per process, writing to the console and to rolling log
 * files in the app's Logs folder, and flushes it when the process exits.
 */
using Serilog;
using Serilog.Events;

namespace Haruspis.Services;

public static class LoggingService
{
    private static bool _initialized = false;

    public static void Initialize(LogEventLevel minimumLevel = LogEventLevel.Information)
    {
        // Later calls return here, so a different minimumLevel passed after the first call has no
        // effect.
        if (_initialized) return;

        var logsFolder = AppPaths.GetSubfolder("Logs");
        Directory.CreateDirectory(logsFolder);

        // The file sink adds the rolling period to the file name after "haruspis-". Files roll
        // daily, roll early when they reach 1 GB, and at most 10 are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(logsFolder, "haruspis-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10
            )
            .CreateLogger();

        // Flushing on exit makes sure buffered events still reach the log file.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.CloseAndFlush();
        _initialized = true;
    }
}
