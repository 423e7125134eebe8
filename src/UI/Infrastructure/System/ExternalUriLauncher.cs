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

    /// <summary>
    /// As LaunchAsync, but throws when no app opened the link, for a caller that waits on it (the
    /// Discord sign-in would otherwise wait out its timeout).
    /// </summary>
    public static async Task LaunchOrThrowAsync(Uri uri)
    {
        if (!await Windows.System.Launcher.LaunchUriAsync(uri))
        {
            throw new InvalidOperationException($"No app opened {uri}.");
        }
    }
}
