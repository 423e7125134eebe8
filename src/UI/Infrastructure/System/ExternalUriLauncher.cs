using Serilog;

namespace Haruspis.UI.Infrastructure.System;

/// <summary>
/// Opens links in the user's default browser.
/// </summary>
public static class ExternalUriLauncher
{
    private static readonly ILogger Logger = Log.ForContext(typeof(ExternalUriLauncher));

    public static async Task LaunchAsync(Uri uri)
    {
        if (!await Windows.System.Launcher.LaunchUriAsync(uri))
        {
            Logger.Warning("No app opened {Uri}", uri);
        }
    }
}
