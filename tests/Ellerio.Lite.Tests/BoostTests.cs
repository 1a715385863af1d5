/*
 * Tests how BoostEngine applies and reverts a GTA V boost inside a Sandbox. The inputs are a
 * settings.xml under the sandbox Documents folder and the GameBar AutoGameModeEnabled value in the
 * sandbox registry file. ApplyAsync returns one BoostStep for the graphics file and, unless
 * graphics fails, a second one for game mode. It records what it changed in a JournalStore under
 * Box.Data, and Revert reads that journal to put values back. The last test follows the game mode
 * value that two boosted games share.
 */
using Ellerio.Lite.Games;

namespace Ellerio.Lite.Tests;

public class BoostTests
{
    private const string GameBar = @"HKEY_CURRENT_USER\Software\Microsoft\GameBar";
    private const string Settings = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Settings>
          <graphics>
            <TextureQuality value="0" />
            <ShadowQuality value="1" />
            <AnisotropicFiltering value="4" />
          </graphics>
        </Settings>
        """;

    private static Game Game(string id) => GameCatalog.All.Single(game => game.Id == id);

    /// <summary>
    /// Creates an empty executable under Games and describes it as a manual installation in that
    /// folder.
    /// </summary>
    private static Installation Install(Sandbox box, string exe) =>
        new(Path.GetDirectoryName(box.File("Games/" + exe))!, Path.Combine(box.Root, "Games", exe), "manual");

    [Fact]
    public async Task BoostWritesThePresetAndSwitchesOnGameMode()
    {
        using var box = new Sandbox();
        var path = box.File("Documents/Rockstar Games/GTA V/settings.xml", Settings);
        box.Registry(GameBar, "AutoGameModeEnabled", 0);
        var store = new JournalStore(box.Data);

        // The High preset changes three values in Settings, for example ShadowQuality 1→3 and
        // AnisotropicFiltering 4→16, which the graphics step reports as 3.
        var steps = await new BoostEngine(store).ApplyAsync(Game("gta5-legacy"), Install(box, "GTA5.exe"), Preset.High);

        Assert.Equal([new BoostStep("Graphics", StepStatus.Changed, 3), new BoostStep("GameMode", StepStatus.Changed)], steps);
        Assert.Contains("<ShadowQuality value=\"3\" />", File.ReadAllText(path));
        Assert.Contains("<AnisotropicFiltering value=\"16\" />", File.ReadAllText(path));
        Assert.Equal("1", box.Registry(GameBar, "AutoGameModeEnabled"));
        Assert.Contains("gta5-legacy", store.Load().ActiveGames);
    }

    [Fact]
    public async Task RevertPutsTheFileAndGameModeBack()
    {
        using var box = new Sandbox();
        var path = box.File("Documents/Rockstar Games/GTA V/settings.xml", Settings);
        box.Registry(GameBar, "AutoGameModeEnabled", 0);
        var store = new JournalStore(box.Data);
        var engine = new BoostEngine(store);
        await engine.ApplyAsync(Game("gta5-legacy"), Install(box, "GTA5.exe"), Preset.High);

        var steps = engine.Revert(Game("gta5-legacy"));

        Assert.Equal([new BoostStep("Graphics", StepStatus.Changed, 3), new BoostStep("GameMode", StepStatus.Changed)], steps);
        // Revert restores the file byte for byte as text, not just the changed values.
        Assert.Equal(Settings, File.ReadAllText(path));
        Assert.Equal("0", box.Registry(GameBar, "AutoGameModeEnabled"));
        var journal = store.Load();
        Assert.False(journal.Graphics.ContainsKey("gta5-legacy") || journal.ActiveGames.Contains("gta5-legacy"));
    }

    [Fact]
    public async Task NoSettingsFileFailsWithoutTouchingAnything()
    {
        using var box = new Sandbox();
        box.Registry(GameBar, "AutoGameModeEnabled", 0);

        // With no settings file, only a failed graphics step comes back, game mode stays 0 and no
        // journal file is written.
        var steps = await new BoostEngine(new JournalStore(box.Data)).ApplyAsync(Game("gta5-legacy"), Install(box, "GTA5.exe"), Preset.Low);

        Assert.Equal([new BoostStep("Graphics", StepStatus.Failed)], steps);
        Assert.Equal("0", box.Registry(GameBar, "AutoGameModeEnabled"));
        Assert.Empty(Directory.GetFiles(box.Data));
    }

    [Fact]
    public async Task GameModeIsSharedBetweenBoostsAndLeftAloneWhenChangedByHand()
    {
        using var box = new Sandbox();
        box.File("Documents/Rockstar Games/GTA V/settings.xml", Settings);
        box.File("Documents/Rockstar Games/GTAV Enhanced/settings.xml", Settings);
        var engine = new BoostEngine(new JournalStore(box.Data));
        var legacy = Game("gta5-legacy");
        var enhanced = Game("gta5-enhanced");

        // Already on (an absent value is on): nothing is written, nothing to put back.
        Assert.Equal(StepStatus.Unchanged, (await engine.ApplyAsync(legacy, Install(box, "GTA5.exe"), Preset.Low))[1].Status);
        // A null value means the registry value was never written.
        Assert.Null(box.Registry(GameBar, "AutoGameModeEnabled"));
        Assert.Equal(StepStatus.Unchanged, engine.Revert(legacy)[1].Status);

        box.Registry(GameBar, "AutoGameModeEnabled", 0);
        await engine.ApplyAsync(legacy, Install(box, "GTA5.exe"), Preset.High);
        // The second game finds game mode already on, so it records nothing to put back.
        Assert.Equal(StepStatus.Unchanged, (await engine.ApplyAsync(enhanced, Install(box, "GTA5_Enhanced.exe"), Preset.High))[1].Status);
        // Reverting the first game while the other is still boosted leaves game mode on; only the
        // last revert restores 0.
        Assert.Equal(StepStatus.Unchanged, engine.Revert(legacy)[1].Status);
        Assert.Equal("1", box.Registry(GameBar, "AutoGameModeEnabled"));
        Assert.Equal(StepStatus.Changed, engine.Revert(enhanced)[1].Status);
        Assert.Equal("0", box.Registry(GameBar, "AutoGameModeEnabled"));

        await engine.ApplyAsync(legacy, Install(box, "GTA5.exe"), Preset.High);
        // A value changed by hand since the boost is reported as Conflict, left as the player set
        // it, and dropped from the journal.
        box.Registry(GameBar, "AutoGameModeEnabled", 2);
        Assert.Equal(StepStatus.Conflict, engine.Revert(legacy)[1].Status);
        Assert.Equal("2", box.Registry(GameBar, "AutoGameModeEnabled"));
        Assert.Null(new JournalStore(box.Data).Load().GameMode);
    }
}
