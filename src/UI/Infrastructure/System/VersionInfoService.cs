using System.Reflection;

namespace Haruspis.UI.Infrastructure.System;

/// <summary>
/// The app's version as shown on the Settings page.
/// </summary>
public static class VersionInfoService
{
    public static string GetCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionInfoService).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
        // The build appends "+<commit>" to the informational version; only the version is shown.
        var plus = version.IndexOf('+');
        return plus > 0 ? version[..plus] : version;
    }
}
