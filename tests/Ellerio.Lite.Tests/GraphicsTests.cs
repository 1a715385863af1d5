/*
 * Tests GraphicsEngine on each config format, plus the ConfigFormats and Vdf helpers directly.
 * Apply takes the journal loaded from the JournalStore, a game, a file path, a preset and a
 * callback that says whether the game is running. It rewrites the file, stores the original values
 * in the journal by game and path, and returns a GraphicsResult. Revert writes recorded values
 * back, keeps values the player has changed since, and removes the journal entries it restored.
 */
using System.Text;
using Ellerio.Lite.Games;

namespace Ellerio.Lite.Tests;

public class GraphicsTests
{
    private const string GtaSettings = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Settings>
          <graphics>
            <TextureQuality value="2" />
            <ShadowQuality value="3" />
            <PostFX value="1" />
          </graphics>
        </Settings>
        """;

    private static Game Game(string id) => GameCatalog.All.Single(game => game.Id == id);

    /// <summary>
    /// Each row gives a game id, a file name, the original text and substrings expected after the
    /// Low preset.
    /// </summary>
    public static TheoryData<string, string, string, string[]> Files => new()
    {
        { "fortnite", "GameUserSettings.ini",
          "[/Script/FortniteGame]\nsg.TextureQuality=3\n\n[ScalabilityGroups]\nsg.TextureQuality=3\nsg.ShadowQuality=2\n\n[Other]\nx=1\n",
          ["[/Script/FortniteGame]\nsg.TextureQuality=3\n", "[ScalabilityGroups]\nsg.TextureQuality=0\nsg.ShadowQuality=0\n"] },
        { "cs2", "cs2_video.txt",
          "\"video.cfg\"\n{\n\t\"setting.videocfg_shadow_quality\"\t\t\"2\"\n\t\"setting.r_texturefilteringquality\"\t\t\"5\"\n}\n",
          ["\"setting.videocfg_shadow_quality\"\t\t\"0\"", "\"setting.r_texturefilteringquality\"\t\t\"1\""] },
        { "gta5-legacy", "settings.xml", GtaSettings,
          ["<TextureQuality value=\"0\" />", "<ShadowQuality value=\"1\" />", "<PostFX value=\"0\" />"] },
        { "robrun", "settings.dat",
          "{\"render_scale_setting\": 1, \"hbao_setting\": true, \"setting_quality\": \"high\", \"other\": [1, 2]}",
          ["\"render_scale_setting\": 0.75", "\"hbao_setting\": false", "\"setting_quality\": \"custom\"", "\"other\": [1, 2]"] },
    };

    [Theory]
    [MemberData(nameof(Files))]
    public void ApplyThenRevertRestoresTheFile(string id, string name, string text, string[] applied)
    {
        using var box = new Sandbox();
        var path = box.File(name, text);
        var store = new JournalStore(box.Data);
        var engine = new GraphicsEngine(store);

        var result = engine.Apply(store.Load(), Game(id), path, Preset.Low, () => false);

        Assert.True(result.Changed > 0);
        foreach (var expected in applied) Assert.Contains(expected, File.ReadAllText(path));
        Assert.Contains(path, store.Load().Graphics[id].Keys);

        var reverted = engine.Revert(store.Load(), Game(id), () => false);

        // Revert reports the same number of changes that Apply made, and afterwards the journal
        // has no graphics entries.
        Assert.Equal(result.Changed, reverted.Changed);
        Assert.Equal(text, File.ReadAllText(path));
        Assert.Empty(store.Load().Graphics);
    }

    [Fact]
    public void RevertKeepsAValueThePlayerChangedAndCountsIt()
    {
        using var box = new Sandbox();
        var path = box.File("settings.xml", GtaSettings);
        var store = new JournalStore(box.Data);
        var engine = new GraphicsEngine(store);
        // Low changes three values: TextureQuality 2→0, ShadowQuality 3→1 and PostFX 1→0.
        engine.Apply(store.Load(), Game("gta5-legacy"), path, Preset.Low, () => false);
        // The player then moves PostFX from 0 to 2.
        File.WriteAllText(path, File.ReadAllText(path).Replace("<PostFX value=\"0\" />", "<PostFX value=\"2\" />"));

        var reverted = engine.Revert(store.Load(), Game("gta5-legacy"), () => false);

        // Two values are restored; PostFX keeps the player's 2 and stays recorded in the journal
        // under the same path.
        Assert.Equal(new GraphicsResult(2, 1, 2), reverted);
        Assert.Equal(GtaSettings.Replace("<PostFX value=\"1\" />", "<PostFX value=\"2\" />"), File.ReadAllText(path));
        Assert.Equal(["PostFX"], store.Load().Graphics["gta5-legacy"][path].Keys);
    }

    [Fact]
    public void ApplyRefusesToWriteWhileTheGameRuns()
    {
        using var box = new Sandbox();
        var path = box.File("settings.xml", GtaSettings);
        var store = new JournalStore(box.Data);

        // While the game runs, Apply throws before writing: the file is unchanged and no other
        // file appears in the sandbox root.
        Assert.Throws<IOException>(() => new GraphicsEngine(store).Apply(store.Load(), Game("gta5-legacy"), path, Preset.Low, () => true));

        Assert.Equal(GtaSettings, File.ReadAllText(path));
        Assert.Equal([path], Directory.GetFiles(box.Root));
    }

    [Fact]
    public void ByteOrderMarkAndEncodingAreKept()
    {
        using var box = new Sandbox();
        var path = Path.Combine(box.Root, "settings.xml");
        // The file is UTF-16 little-endian with a byte order mark, so it starts with FF FE.
        var original = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(GtaSettings)).ToArray();
        File.WriteAllBytes(path, original);
        var store = new JournalStore(box.Data);
        var engine = new GraphicsEngine(store);

        engine.Apply(store.Load(), Game("gta5-legacy"), path, Preset.High, () => false);

        var bytes = File.ReadAllBytes(path);
        Assert.Equal([0xFF, 0xFE], bytes[..2]);
        Assert.Contains("<TextureQuality value=\"2\" />", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
        engine.Revert(store.Load(), Game("gta5-legacy"), () => false);
        // After revert the bytes are identical, so both the encoding and the byte order mark
        // survive the round trip.
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void ConfigFormatsRefuseAmbiguousOrForeignValues()
    {
        // A key that appears twice is ambiguous to read, but writing it updates every copy and
        // keeps CRLF line endings.
        Assert.Throws<FormatException>(() => ConfigFormats.ReadIniValue("a=1\na=2\n", "a"));
        Assert.Equal("a=5\r\nb=0\r\na=5\r\n", ConfigFormats.WriteIniValue("a=1\r\nb=0\r\na=1\r\n", "a", "5"));
        Assert.Throws<FormatException>(() => ConfigFormats.ReadJsonValue("{\"a\": 1, \"a\": 2}", "a"));
        // Writing a string over a number is refused, while a boolean over a boolean is written in
        // place.
        Assert.Throws<FormatException>(() => ConfigFormats.WriteJsonValue("{\"a\": 1}", "a", "\"one\""));
        Assert.Equal("{\"a\": false}", ConfigFormats.WriteJsonValue("{\"a\": true}", "a", "false"));
        // A value containing a quote is refused rather than let out of the XML attribute.
        Assert.Throws<ArgumentException>(() => ConfigFormats.WriteXmlValue("<a value=\"1\" />", "a", "1\" b=\"2"));
        // Writing a key that is not in the VDF text throws rather than adding it.
        Assert.Throws<KeyNotFoundException>(() => ConfigFormats.WriteVdfValue("\"b\" \"1\"", "a", "2"));
    }

    [Fact]
    public void VdfReadsNestedBlocksCommentsAndEscapes()
    {
        // The // comment is skipped, \\ becomes one backslash and \" becomes a quote inside
        // values.
        var vdf = Vdf.Parse("""
            "libraryfolders" // the list
            {
                "0" { "path" "C:\\Program Files (x86)\\Steam" "label" "say \"hi\"" }
                "1" { "path" "D:\\Games" }
            }
            """);

        var libraries = vdf.Children("libraryfolders").ToList();
        Assert.Equal(["0", "1"], libraries.Select(item => item.Key));
        Assert.Equal(@"C:\Program Files (x86)\Steam", libraries[0].Value.Get("path"));
        Assert.Equal("say \"hi\"", libraries[0].Value.Get("label"));
        // Asking for the children of a missing key gives an empty sequence, not an error.
        Assert.Empty(vdf.Children("missing"));
    }
}
