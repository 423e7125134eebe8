/*
 * Builds the app configuration from two optional JSON files and copies its Supabase section into a
 * SupabaseOptions object; call Load first and pass its result to ReadSupabaseOptions.
 */
using Haruspis.Services;
using Microsoft.Extensions.Configuration;

namespace Haruspis.UI.Infrastructure;

/// <summary>
/// Reads appsettings.json and then appsettings.{Environment}.json over it.
/// </summary>
public static class AppConfiguration
{
    public static IConfiguration Load(string baseDirectory, string environmentName)
    {
        // Both files are optional, so a missing file gives empty values rather than an error, and
        // keys in the environment file override the same keys from the base file.
        return new ConfigurationBuilder()
            .SetBasePath(baseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{environmentName}.json", optional: true)
            .Build();
    }

    public static SupabaseOptions ReadSupabaseOptions(IConfiguration configuration)
    {
        var section = configuration.GetSection("Supabase");
        var options = new SupabaseOptions
        {
            Url = section["Url"] ?? string.Empty,
            AnonKey = section["AnonKey"] ?? string.Empty,
        };
        foreach (var child in section.GetSection("GameIds").GetChildren())
        {
            // Each child under GameIds becomes one entry keyed by its name, and a child with no
            // value is stored as an empty string.
            options.GameIds[child.Key] = child.Value ?? string.Empty;
        }

        foreach (var child in section.GetSection("PlatformIds").GetChildren())
        {
            options.PlatformIds[child.Key] = child.Value ?? string.Empty;
        }

        return options;
    }
}
