/*
 * Loads, edits and saves a mod's playercolors.xml through PlayerColorService, PlayerColorViewModel
 * and CivMappingViewModel, following the same order the page uses. Load creates a default file
 * when none exists. The colour and civ view models are then edited and turned back into entries
 * and models for Save, and a second Load confirms the changes were kept. The other tests check how
 * repeated civs and players in the file are merged, and how ApplyShades clamps its factors and
 * derives the selection and corpse colours from the base colour.
 */
using Haruspis.Models;
using Haruspis.Services;
using Haruspis.ViewModels.PlayerColors;
using Windows.UI;

namespace Haruspis.Tests;

public class PlayerColorTests
{
    [Fact]
    public void EditSavedThroughTheViewModelsIsFoundOnTheNextLoad()
    {
        var service = new PlayerColorService();
        // The new folder holds no data file, so Load writes the default file.
        var mod = new ModEntry { Name = "Colours", InstallPath = TestEnvironment.NewFolder("playercolors") };

        // As PlayerColorPage.LoadData builds its lists; the civ brush resolver is never reached.
        var loaded = service.Load(mod);
        Assert.True(loaded.CreatedDefaultFile);
        Assert.Equal(Path.Combine(mod.InstallPath, "data", "playercolors.xml"), loaded.PlayerColorsPath);
        Assert.Equal(["Covenant", "UNSC"], loaded.CivMappings.Select(c => c.CivName));
        var colors = loaded.SkirmishColors.OrderBy(c => c.Number).Select(c => new PlayerColorViewModel(c)).ToList();
        // The brush resolver throws if it is called, which proves this flow never calls it.
        var civs = loaded.CivMappings.Select(m => new CivMappingViewModel(m, _ => throw new InvalidOperationException())).ToList();

        var player = colors.Single(c => c.Number == 3);
        player.SetBaseColor(Color.FromArgb(255, 200, 100, 50));
        // With highlight 1.5, selection is 200, 100, 50 times 1.5, or 300, 150, 75, and the 300
        // caps at 255. With shadow 1, corpse is half the base, giving 100, 50, 25.
        player.ApplyShades(1.5, 1);
        civs.Single(c => c.CivName == "Covenant").Players.Single(p => p.PlayerNumber == 2).ColorIndex = 3;
        service.Save(loaded, colors.Select(c => c.ToEntry()), civs.Select(c => c.ToModel()));

        var reloaded = service.Load(mod);
        Assert.False(reloaded.CreatedDefaultFile);
        // All 16 skirmish colours survive the save.
        Assert.Equal(16, reloaded.SkirmishColors.Count);
        var saved = reloaded.SkirmishColors.Single(c => c.Number == 3);
        Assert.Equal(Color.FromArgb(255, 200, 100, 50), saved.Objects);
        Assert.Equal(Color.FromArgb(255, 255, 150, 75), saved.Selection);
        Assert.Equal(Color.FromArgb(255, 100, 50, 25), saved.Corpse);
        Assert.Equal(3, reloaded.CivMappings.Single(c => c.CivName == "Covenant").Players.Single(p => p.PlayerNumber == 2).ColorIndex);
        // SPC colours were not edited and keep their default values.
        Assert.Equal(Color.FromArgb(255, 0, 30, 200), reloaded.SpcColors.Single(c => c.Number == 2).Objects);
    }

    [Fact]
    public void CivsRepeatedInTheFileLoadOnce_TheLaterWinning()
    {
        var service = new PlayerColorService();
        var mod = new ModEntry { Name = "Repeats", InstallPath = TestEnvironment.NewFolder("playercolors-repeats") };
        Directory.CreateDirectory(Path.Combine(mod.InstallPath, "data"));
        // The two civ elements differ only in letter case, and the second one repeats player 1.
        File.WriteAllText(Path.Combine(mod.InstallPath, "data", "playercolors.xml"), """
            <playerColors>
              <civ><player num="1" color="2" />UNSC</civ>
              <civ><player num="1" color="4" /><player num="1" color="5" />unsc</civ>
            </playerColors>
            """);

        var loaded = service.Load(mod);

        // Civ names match regardless of case. Both the later civ and the later player within it
        // win, so the colour index is 5.
        Assert.Equal(5, loaded.CivMappings.Single(c => c.CivName.Equals("UNSC", StringComparison.OrdinalIgnoreCase)).Players.Single(p => p.PlayerNumber == 1).ColorIndex);
    }

    [Fact]
    public void ApplyShadesClampsFactorsToZeroToTwo()
    {
        var player = new PlayerColorViewModel(new PlayerColorEntry { Number = 1, Objects = Color.FromArgb(255, 100, 100, 100) });

        // 5 is clamped to 2 and -1 to 0. Highlight 2 doubles each channel to 200, and shadow 0
        // leaves the corpse colour equal to the base.
        player.ApplyShades(5, -1);
        Assert.Equal(2, player.HighlightFactor);
        Assert.Equal(0, player.ShadowFactor);
        Assert.Equal(Color.FromArgb(255, 200, 200, 200), player.SelectionColor);
        Assert.Equal(player.ObjectsColor, player.CorpseColor);

        player.ApplyShades(-1, 5);
        // Highlight 0 makes the selection black, and shadow 2 makes the corpse black.
        Assert.Equal(Color.FromArgb(255, 0, 0, 0), player.SelectionColor);
        Assert.Equal(Color.FromArgb(255, 0, 0, 0), player.CorpseColor);
    }
}
