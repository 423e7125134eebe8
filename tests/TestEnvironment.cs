using System.Runtime.CompilerServices;

// Tests share the app data files (preferences, play time), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Haruspis.Tests;

/// <summary>
/// Points the app's data folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux) at a
/// temporary folder before any test touches AppPaths, so tests never write into real app data.
/// </summary>
internal static class TestEnvironment
{
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "haruspis-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>
    /// A new empty folder below the test data home.
    /// </summary>
    public static string NewFolder(string name)
    {
        return Directory.CreateDirectory(Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;
    }
}
