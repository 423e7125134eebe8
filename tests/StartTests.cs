/*
 * Checks two start-up paths: how settings files are layered per environment, and how the
 * app-update controller behaves when the process was not installed through Velopack.
 */
using Haruspis.UI.Infrastructure;
using Haruspis.UI.Shell.Controllers;

namespace Haruspis.Tests;

public class StartTests
{
    [Fact]
    public void EnvironmentSettingsOverrideTheBaseFile()
    {
        var folder = TestEnvironment.NewFolder("settings");
        // The base file sets Url, AnonKey and the game id map. The DEV file below overrides only
        // Url, so the other two must come through from the base.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"),
            """{ "Supabase": { "Url": "https://base.example", "AnonKey": "base-key", "GameIds": { "hw1": "g1" } } }""");
        File.WriteAllText(Path.Combine(folder, "appsettings.DEV.json"),
            """{ "Supabase": { "Url": "http://127.0.0.1:54321" } }""");

        var options = AppConfiguration.ReadSupabaseOptions(AppConfiguration.Load(folder, "DEV"));

        Assert.Equal("http://127.0.0.1:54321", options.Url);
        Assert.Equal("base-key", options.AnonKey);
        // The file's key is "hw1" but the lookup uses "HW1", so this passes only if the game id
        // map matches keys regardless of case.
        Assert.Equal("g1", options.GameIds["HW1"]);
    }

    [Fact]
    public async Task NoUpdateCheckWhenVelopackDidNotInstallTheApp()
    {
        // As Program.Main does, so Velopack looks at this process's install.
        Velopack.VelopackApp.Build().Run();
        var statusShown = 0;
        var controller = new AppUpdatesController(
            "http://127.0.0.1:9/feed", () => false, (_, _) => statusShown++, () => { }, _ => Task.FromResult(true));

        await controller.CheckForAppUpdatesAsync();

        // The counter is the status callback. Zero means the check returned before reporting any
        // status.
        Assert.Equal(0, statusShown);
    }
}
