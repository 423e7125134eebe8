/*
 * Turns command-line arguments into RuntimeOptions, normalizing the environment name and the log
 * level. If any argument fails to parse, RuntimeOptions.Default is returned as a whole rather than
 * a partly filled result.
 */
using CommandLine;
using Serilog.Events;

namespace Haruspis.Services;

/// <summary>
/// Parses application CLI arguments using CommandLineParser.
/// </summary>
public static class RuntimeOptionsParser
{
    public static RuntimeOptions Parse(string[] args)
    {
        // With no help writer and help and version handling turned off, a switch such as --help is
        // just a parse error and prints nothing.
        var parser = new Parser(config =>
        {
            // Prevent parser output for invalid switches.
            config.HelpWriter = null;
            config.AutoHelp = false;
            config.AutoVersion = false;
        });

        // A null args array is treated as empty, which yields the option defaults.
        var result = parser.ParseArguments<CliArguments>(args ?? []);

        return result.MapResult(
            options => new RuntimeOptions(
                NormalizeEnvironment(options.Environment),
                ParseLogLevel(options.LogLevel),
                options.OfflineMode),
            _ => RuntimeOptions.Default);
    }

    private static string NormalizeEnvironment(string? environment)
    {
        if (string.IsNullOrWhiteSpace(environment))
        {
            return "PROD";
        }

        // For example " dev " becomes "DEV"; blank or missing input gives PROD.
        return environment.Trim().ToUpperInvariant();
    }

    private static LogEventLevel ParseLogLevel(string? value)
    {
        // Matching ignores case, so "warning" gives Warning; null or unknown text gives
        // Information.
        if (!Enum.TryParse<LogEventLevel>(value, ignoreCase: true, out var logLevel))
        {
            return LogEventLevel.Information;
        }

        return logLevel;
    }

    private sealed class CliArguments
    {
        [Option("offline-mode", Default = false, HelpText = "Disable all online interactions (database, updates, and network fetches).")]
        public bool OfflineMode { get; set; }

        [Option("environment", Default = "PROD", HelpText = "Runtime environment (for example DEV or PROD).")]
        public string Environment { get; set; } = "PROD";

        [Option("log-level", Default = "Information", HelpText = "Serilog minimum level (Verbose, Debug, Information, Warning, Error, Fatal).")]
        public string LogLevel { get; set; } = "Information";
    }
}
