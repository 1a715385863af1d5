/*
 * Tests how installations are found and checked. Discovery.Find combines registry entries, known
 * home folders and a map of folder overrides keyed by game id. LauncherLibrary.Steam lists apps
 * from Steam's manifests. Validate and LaunchTarget check a given installation. Each test builds
 * its files and registry values inside a Sandbox.
 */
using Ellerio.Lite.Games;

namespace Ellerio.Lite.Tests;

public class DiscoveryTests
{
    private static Game Game(string id) => GameCatalog.All.Single(game => game.Id == id);

    [Fact]
    public void FindGivesEachGameItsInstallation()
    {
        using var box = new Sandbox();
        var gta = box.File("Rockstar/GTAV/GTA5.exe");
        var fivem = box.File(".local/share/FiveM/FiveM.exe");
        var robrun = box.File("Games/ROB RUN/ROB RUN.exe");
        box.Registry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolder", Path.GetDirectoryName(gta)!);

        // The fivem override points at a missing folder, yet FiveM is still found in .local/share
        // with source Cfx.re; robrun has only its override.
        var found = Discovery.Find(new Dictionary<string, string>
        {
            ["robrun"] = Path.GetDirectoryName(robrun)!,
            ["fivem"] = Path.Combine(box.Root, "no such folder"),
        });

        Assert.Equal(new Installation(Path.GetDirectoryName(gta)!, gta, "Rockstar"), found["gta5-legacy"]);
        Assert.Equal(new Installation(Path.GetDirectoryName(fivem)!, fivem, "Cfx.re"), found["fivem"]);
        Assert.Equal(new Installation(Path.GetDirectoryName(robrun)!, robrun, "manual"), found["robrun"]);
        // Games without an installation get no entry, so exactly three are found.
        Assert.Equal(3, found.Count);
    }

    [Fact]
    public void SteamListsEveryInstalledGameButRedistributables()
    {
        using var box = new Sandbox();
        // Proton Experimental has a manifest like the others but is left out of the result.
        foreach (var (id, name) in new[] { ("730", "Counter-Strike 2"), ("440", "Team Fortress 2"), ("1493710", "Proton Experimental") })
            box.File($"Steam/steamapps/appmanifest_{id}.acf", $"\"AppState\" {{ \"appid\" \"{id}\" \"name\" \"{name}\" \"installdir\" \"{name}\" }}");
        // SteamPath has its slashes turned into backslashes, so a relative path with no separator stands in for it.
        box.Registry(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", "Steam");
        // The current directory is process-wide, so it is switched to the sandbox so the relative
        // "Steam" resolves there, and restored in finally.
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = box.Root;
        try
        {
            Assert.Equal(["440", "730"], LauncherLibrary.Steam().Select(game => game.Id).Order());
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void ValidateAcceptsAFolderWithTheGameAndRefusesARelativePath()
    {
        using var box = new Sandbox();
        var exe = box.File("Games/GTAV/GTA5.exe");

        Assert.Equal(exe, Discovery.Validate(Game("gta5-legacy"), Path.GetDirectoryName(exe)!)?.Executable);
        // A relative folder is refused even though it names the right layout, and the Enhanced
        // edition does not accept a folder holding only GTA5.exe.
        Assert.Null(Discovery.Validate(Game("gta5-legacy"), "Games/GTAV"));
        Assert.Null(Discovery.Validate(Game("gta5-enhanced"), Path.GetDirectoryName(exe)!));
    }

    [Fact]
    public void LaunchTargetOpensEpicAndNothingForAGoneFolder()
    {
        using var box = new Sandbox();
        var exe = box.File("Epic/GTAV/GTA5.exe");
        var install = new Installation(Path.GetDirectoryName(exe)!, exe, "Epic", "9d2d0eb64d5c44529cece33fe2a46482");

        // An Epic installation launches through the launcher URI with its app id, action=launch
        // and silent=true.
        Assert.Equal("com.epicgames.launcher://apps/9d2d0eb64d5c44529cece33fe2a46482?action=launch&silent=true",
            Discovery.LaunchTarget(Game("gta5-legacy"), install)?.FileName);
        File.Delete(exe);
        // Once the executable is gone there is no launch target at all.
        Assert.Null(Discovery.LaunchTarget(Game("gta5-legacy"), install));
    }
}
