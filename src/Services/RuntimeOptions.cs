using Serilog.Events;

namespace Haruspis.Services;

/// <summary>
/// The start options from the command line.
/// </summary>
public sealed record RuntimeOptions(string EnvironmentName, LogEventLevel LogLevel, bool OfflineMode)
{
    public static RuntimeOptions Default { get; } = new("PROD", LogEventLevel.Information, false);
}
