/*
 * Forwards Velopack's log calls to a Serilog logger and maps each Velopack level to the matching
 * Serilog level.
 */
using Serilog;
using Serilog.Events;
using Velopack.Logging;

namespace Haruspis;

/// <summary>
/// Passes Velopack's log lines to Serilog.
/// </summary>
public sealed class VelopackLoggerAdapter : IVelopackLogger
{
    private readonly ILogger _logger;

    public VelopackLoggerAdapter(ILogger logger)
    {
        _logger = logger;
    }

    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        // Trace maps to Serilog's Verbose, and any level not listed falls to Fatal.
        var level = logLevel switch
        {
            VelopackLogLevel.Trace => LogEventLevel.Verbose,
            VelopackLogLevel.Debug => LogEventLevel.Debug,
            VelopackLogLevel.Information => LogEventLevel.Information,
            VelopackLogLevel.Warning => LogEventLevel.Warning,
            VelopackLogLevel.Error => LogEventLevel.Error,
            _ => LogEventLevel.Fatal,
        };
        // The message goes in as a property rather than as the template, so braces in Velopack's
        // text are not parsed as placeholders.
        _logger.Write(level, exception, "{VelopackMessage}", message);
    }
}
