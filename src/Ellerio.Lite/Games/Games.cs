/*
 * Holds the catalog of supported games, each with its config file format and graphics fields, and
 * an engine that applies or reverts those fields in one game config file. Apply reads the file,
 * picks a preset value for each field present, skips values changed by someone else according to
 * the journal, records backups, saves the journal as pending, writes the file atomically and then
 * saves the entries as committed. Revert writes the original value back only where the current
 * value is one the journal marks as written by this engine. Both share helpers that keep the
 * file's encoding and BOM, and a write aborts if the game is running or the file changed since it
 * was read.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Ellerio.Lite.Games;

/// <summary>
/// Supported game. Executables are relative to the game's install directory,
/// processes are executable base names.
/// </summary>
public sealed record Game(
    string Id,
    string Name,
    string[] Executables,
    string[] Processes,
    ConfigFormat Format,
    IReadOnlyList<GraphicsField> Fields);

/// <summary>
/// Built-in supported game catalog.
/// </summary>
public static class GameCatalog
{
    internal const string RobRunSteamId = "4262460";
    /// <summary>
    /// Builds a field whose three preset values are "0", "1" and "2", in the order GraphicsField
    /// takes them.
    /// </summary>
    private static GraphicsField Quality(string key) => new(key, "0", "1", "2");

    /// <summary>
    /// Shared by the "gta5-legacy" and "fivem" entries. Shadow values run 1 to 3 and anisotropic
    /// filtering uses 4, 8 and 16 instead of the 0 to 2 Quality scale.
    /// </summary>
    private static readonly GraphicsField[] LegacyGraphics =
    [
        Quality("TextureQuality"),
        Quality("ShaderQuality"),
        new("ShadowQuality", "1", "2", "3"),
        Quality("ReflectionQuality"),
        Quality("GrassQuality"),
        Quality("PostFX"),
        new("AnisotropicFiltering", "4", "8", "16")
    ];

    /// <summary>
    /// All supported games.
    /// </summary>
    public static IReadOnlyList<Game> All { get; } = [
        new("valorant", "Valorant",
            ["VALORANT.exe",
             "live\\VALORANT.exe",
             "ShooterGame\\Binaries\\Win64\\VALORANT-Win64-Shipping.exe"],
            ["VALORANT",
             "VALORANT-Win64-Shipping"],
            ConfigFormat.Ini,
            [Quality("EAresIntSettingName::MaterialQuality"),
             Quality("EAresIntSettingName::TextureQuality"),
             Quality("EAresIntSettingName::DetailQuality"),
             Quality("EAresIntSettingName::UIQuality")]),
        new("cs2", "Counter-Strike 2",
            ["game\\bin\\win64\\cs2.exe"],
            ["cs2"],
            ConfigFormat.Valve,
            [Quality("setting.videocfg_shadow_quality"),
             Quality("setting.videocfg_texture_detail"),
             Quality("setting.videocfg_particle_detail"),
             new("setting.shaderquality", "0", "0", "1"),
             new("setting.r_texturefilteringquality", "1", "3", "5")]),
        new("gta5-legacy", "GTA V Legacy",
            ["GTA5.exe"],
            ["GTA5", "PlayGTAV", "GTAVLauncher"],
            ConfigFormat.Xml,
            LegacyGraphics),
        new("gta5-enhanced", "GTA V Enhanced",
            ["GTA5_Enhanced.exe"],
            ["GTA5_Enhanced", "PlayGTAV", "GTAVLauncher"],
            ConfigFormat.Xml,
            [
                Quality("TextureQuality"),
                Quality("GrassQuality"),
                Quality("ReflectionQuality"),
                new("ShadowQuality", "1", "2", "3"),
                new("AnisotropicFiltering", "4", "8", "16"),
                new("PostFX", "0", "1", "3")
            ]),
        new("fivem", "FiveM",
            ["FiveM.exe"],
            ["FiveM", "FiveM_*"],
            ConfigFormat.Xml,
            LegacyGraphics),
        new("fortnite", "Fortnite",
            ["FortniteGame\\Binaries\\Win64\\FortniteClient-Win64-Shipping.exe"],
            ["FortniteClient-Win64-Shipping*", "FortniteLauncher"],
            ConfigFormat.Ini,
            [Quality("sg.TextureQuality"),
             Quality("sg.ShadowQuality"),
             Quality("sg.EffectsQuality"),
             Quality("sg.PostProcessQuality"),
             Quality("sg.ViewDistanceQuality")]),
        new("robrun", "ROB RUN",
            ["ROB RUN.exe"],
            ["ROB RUN"],
            ConfigFormat.Json,
            [
                new GraphicsField("render_scale_setting", "0.75", "0.9", "1"),
                new GraphicsField("hbao_setting", "false", "true", "true"),
                new GraphicsField("screen_space_reflections_setting", "false", "false", "true"),
                new GraphicsField("additional_lights_setting", "false", "true", "true"),
                new GraphicsField("additional_cast_lights_setting", "false", "false", "true"),
                new GraphicsField("setting_quality", "\"custom\"", "\"custom\"", "\"custom\"")
            ])
    ];
}

/// <summary>
/// Counts for a graphics operation.
/// Conflicts counts preservation; changed and matched count settings.
/// </summary>
public sealed record GraphicsResult(int Changed, int Conflicts, int Matched);

/// <summary>
/// Transactional graphics configuration rollout for a supported game.
/// </summary>
public sealed class GraphicsEngine(JournalStore store)
{
    /// <summary>
    /// Text is the decoded content without the BOM. Bytes keeps the raw file so WriteFile can
    /// detect a concurrent change, and Encoding and BomLength let the rewrite use the same
    /// encoding.
    /// </summary>
    private sealed record FileContents(string Text, byte[] Bytes, Encoding Encoding, int BomLength);

    /// <summary>
    /// Applies preset, journaling the originals before writing.
    /// </summary>
    /// <param name="journal">Recovery journal to update.</param>
    /// <param name="game">Game to update.</param>
    /// <param name="path">Exact game configuration file path.</param>
    /// <param name="preset">Graphics preset.</param>
    /// <param name="running">Cooperative game process detector.</param>
    /// <returns>Counts.</returns>
    public GraphicsResult Apply(
        ValueJournal journal, Game game, string path, Preset preset, Func<bool> running)
    {
        FileContents file = ReadFile(path);
        string text = file.Text;
        // For XML this validates the document and throws FormatException on an unexpected shape.
        // For Fortnite it returns the ScalabilityGroups section so INI reads stay inside it. For
        // every other game it is null.
        string? section = Section(game, text);
        var additions = new Dictionary<string, ValueBackup>();
        // The journal nests game id, then file path, then field key, then backup. Either level may
        // be missing until a first write.
        Dictionary<string, Dictionary<string, ValueBackup>>? files =
            journal.Graphics.GetValueOrDefault(game.Id);
        Dictionary<string, ValueBackup>? recorded = files?.GetValueOrDefault(path);
        int matched = 0;
        int conflicts = 0;

        foreach (GraphicsField field in game.Fields)
        {
            // Null means the field is absent from the file. Absent fields are neither written nor
            // counted as matched.
            string? current = Read(game, text, field.Key, section);

            if (current is null)
            {
                continue;
            }

            matched++;
            string target = field.For(preset);

            // A field already at the target needs no write and gets no new journal entry.
            if (current == target)
            {
                continue;
            }

            ValueBackup? previous = recorded?.GetValueOrDefault(field.Key);

            // Durable ownership record is authoritative for write ownership.
            if (previous is not null && !WasOurs(previous, current) && current != previous.Original)
            {
                conflicts++;
                continue;
            }

            text = Write(game, text, field.Key, target);
            // Keeps the earliest known original across repeated applies. Example: original "0",
            // apply "2", then apply "1": the new entry still holds "0" as original, plus the
            // observed "2" and the target "1", flagged pending.
            additions.Add(field.Key, new ValueBackup(
                previous?.Original ?? current, current, target, true));
        }

        // When nothing changed, neither the file nor the journal is touched, so a no-op apply
        // leaves no record.
        if (additions.Count == 0)
        {
            return new GraphicsResult(0, conflicts, matched);
        }

        // The nested dictionaries are created only once a write is certain. Paths created here
        // compare without regard to case.
        files ??= new Dictionary<string, Dictionary<string, ValueBackup>>(
            StringComparer.OrdinalIgnoreCase);
        recorded ??= new Dictionary<string, ValueBackup>();
        journal.Graphics[game.Id] = files;
        files[path] = recorded;

        foreach ((string key, ValueBackup backup) in additions)
        {
            recorded[key] = backup;
        }

        // 1. Durable pending record.
        store.Save(journal);

        // 2. Atomic write.
        WriteFile(path, file, text, running);

        // 3. Committed record.
        foreach ((string key, ValueBackup backup) in additions)
        {
            // Runs only if WriteFile did not throw. Clearing Pending and Previous makes WasOurs
            // accept only the applied value from now on. After a failed write the entries stay
            // pending, so either the old value or the target is still recognised as ours.
            recorded[key] = backup with { Pending = false, Previous = null };
        }

        // 4. Durable committed record.
        store.Save(journal);
        // Changed counts written fields only. Fields skipped as already at target still count
        // toward matched.
        return new GraphicsResult(additions.Count, conflicts, matched);
    }

    /// <summary>
    /// INI reads use the Fortnite section when there is one, otherwise the whole text.
    /// </summary>
    private static string? Read(Game game, string text, string key, string? section) => game.Format switch
    {
        ConfigFormat.Ini => ConfigFormats.ReadIniValue(section ?? text, key),
        ConfigFormat.Valve => ConfigFormats.ReadVdfValue(text, key),
        ConfigFormat.Xml => ConfigFormats.ReadXmlValue(text, key),
        ConfigFormat.Json => ConfigFormats.ReadJsonValue(text, key),
        _ => throw new ArgumentOutOfRangeException(nameof(game))
    };

    private static string Write(Game game, string text, string key, string value)
    {
        // The section is searched for again in the current text because earlier writes in this
        // call may have changed it. Only that span is replaced, so same-named keys in other
        // sections stay untouched. IndexOf finds the first occurrence of the section text.
        if (game.Id == "fortnite")
        {
            string? fortniteSection = Section(game, text);
            int index = text.IndexOf(fortniteSection!, StringComparison.Ordinal);

            return string.Concat(
                text.AsSpan(0, index),
                ConfigFormats.WriteIniValue(fortniteSection!, key, value),
                text.AsSpan(index + fortniteSection!.Length));
        }

        // Formats other than Fortnite's INI are edited over the whole text.
        return game.Format switch
        {
            ConfigFormat.Ini => ConfigFormats.WriteIniValue(text, key, value),
            ConfigFormat.Valve => ConfigFormats.WriteVdfValue(text, key, value),
            ConfigFormat.Xml => ConfigFormats.WriteXmlValue(text, key, value),
            ConfigFormat.Json => ConfigFormats.WriteJsonValue(text, key, value),
            _ => throw new ArgumentOutOfRangeException(nameof(game))
        };
    }

    /// <summary>
    /// Whether the observed value equals an applied or pending generation tracked in the
    /// durable ownership record.
    /// </summary>
    public static bool WasOurs(ValueBackup backup, string current) =>
        current == backup.Applied || (backup.Pending && current == backup.Previous);

    /// <summary>
    /// Restores tracked writes that still match, preserving unmatched external changes.
    /// </summary>
    /// <param name="journal">Recovery journal to update.</param>
    /// <param name="game">Game to update.</param>
    /// <param name="running">Cooperative game process detector.</param>
    /// <returns>Counts.</returns>
    public GraphicsResult Revert(
        ValueJournal journal, Game game, Func<bool> running)
    {
        // A game with no journal entry has nothing to revert.
        if (!journal.Graphics.TryGetValue(game.Id, out Dictionary<string, Dictionary<string, ValueBackup>>? files))
        {
            return new GraphicsResult(0, 0, 0);
        }

        int restored = 0;
        int preserved = 0;

        // Iterates over a snapshot because paths are removed from files inside the loop.
        foreach ((string path, Dictionary<string, ValueBackup> recorded) in files.ToArray())
        {
            if (!File.Exists(path))
            {
                preserved += recorded.Count; // File removed since the write; nothing to restore.
                continue;
            }

            FileContents file = ReadFile(path);
            string text = file.Text;
            string? section = Section(game, text);
            var completed = new List<string>();

            foreach ((string key, ValueBackup backup) in recorded)
            {
                if (!game.Fields.Any(field => field.Key == key))
                {
                    preserved++; // Unsupported recovery key; never mutate or remove it.
                    continue;
                }

                string? current = Read(game, text, key, section);

                if (current == backup.Original)
                {
                    completed.Add(key); // Already at the original value; no write needed.
                    continue;
                }

                if (current is null || backup.Original is null)
                {
                    preserved++; // Missing value; nothing to restore.
                    continue;
                }

                // Finish only when the observed value is the tracked applied or
                // pending-resume generation; other differences were not written by Ellerio.
                if (!WasOurs(backup, current))
                {
                    preserved++; // External change, preserved.
                    continue;
                }

                // Example: original "0", applied "2", current "2": WasOurs holds, so "0" is
                // written back.
                text = Write(game, text, key, backup.Original);
                completed.Add(key);
                restored++;
            }

            // Untouched text is not rewritten, so the running-game and concurrent-change checks
            // apply only when restoring.
            if (file.Text != text)
            {
                WriteFile(path, file, text, running);
            }

            // Only completed keys leave the journal. Preserved entries stay, so a later revert can
            // try them again.
            foreach (string key in completed)
            {
                recorded.Remove(key);
            }

            if (recorded.Count == 0)
            {
                files.Remove(path);
            }

            // Saving after each file keeps earlier progress durable if a later file throws.
            store.Save(journal);
        }

        if (files.Count == 0)
        {
            journal.Graphics.Remove(game.Id);
        }

        store.Save(journal);
        // Restored fills both the changed and matched counts, and preserved entries are reported
        // as conflicts.
        return new GraphicsResult(restored, preserved, restored);
    }

    private static string? Section(Game game, string text)
    {
        if (game.Format == ConfigFormat.Xml)
        {
            // Malformed XML makes Parse throw before any field is read.
            var document = XDocument.Parse(text);

            // The root must be Settings with exactly one graphics child, otherwise the file is
            // refused.
            if (document.Root?.Name != "Settings" ||
                document.Root.Elements("graphics").Count() != 1)
            {
                throw new FormatException("Unexpected graphics configuration.");
            }

            foreach (GraphicsField field in game.Fields)
            {
                string? value = ConfigFormats.ReadXmlValue(text, field.Key);

                if (value is null)
                {
                    continue; // Missing field is not applicable.
                }

                // Compares the string-based reader's result with the value attribute of the
                // same-named child of graphics. Any disagreement means the two readers see
                // different elements, and the file is refused rather than edited.
                XElement? element = document.Root.Element("graphics")!.Element(field.Key);

                // Supported fields must form one unambiguous graphics global.
                if (value != element?.Attribute("value")?.Value)
                {
                    throw new FormatException("Unexpected graphics field.");
                }
            }
        }

        if (game.Id != "fortnite")
        {
            return null;
        }

        // Matches a [ScalabilityGroups] header at a line start, ignoring case, plus every
        // following line up to the next line that begins with "[". Only the first such section is
        // used. The one-second timeout throws RegexMatchTimeoutException rather than hanging.
        Match match = Regex.Match(
            text,
            @"^\[ScalabilityGroups\][ \t]*\r?\n(?:(?!^\[)[^\n]*\n?)*",
            RegexOptions.Multiline |
                RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));

        if (!match.Success)
        {
            throw new FormatException("Missing Fortnite scalability section.");
        }

        return match.Value;
    }

    private static FileContents ReadFile(string path)
    {
        var info = new FileInfo(path);

        // Files over 4,000,000 bytes and reparse points such as symbolic links are rejected before
        // any content is read.
        if (info.Length > 4_000_000 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("Unexpected configuration file.");
        }

        byte[] bytes = File.ReadAllBytes(path);
        // FF FE selects UTF-16 little-endian, FE FF big-endian, and EF BB BF UTF-8 with BOM.
        // Anything else is UTF-8 without BOM. Each encoding throws on invalid bytes instead of
        // replacing them.
        Encoding encoding = bytes.AsSpan().StartsWith<byte>([0xFF, 0xFE]) ? new UnicodeEncoding(false, true, true) :
            bytes.AsSpan().StartsWith<byte>([0xFE, 0xFF]) ? new UnicodeEncoding(true, true, true) :
            new UTF8Encoding(bytes.AsSpan().StartsWith<byte>([0xEF, 0xBB, 0xBF]), true);
        // The preamble length is 2, 3 or 0 here, and those bytes are skipped before decoding.
        int bomLength = encoding.GetPreamble().Length;
        return new FileContents(
            encoding.GetString(bytes, bomLength, bytes.Length - bomLength),
            bytes,
            encoding,
            bomLength);
    }

    private static void WriteFile(
        string path, FileContents original, string text, Func<bool> running)
    {
        byte[] textBytes = original.Encoding.GetBytes(text);

        // The preamble is put back only when the file had one, so a BOM-less file stays BOM-less.
        byte[] bytes = original.BomLength == 0
            ? textBytes
            : [.. original.Encoding.GetPreamble(), .. textBytes];

        // The callback throws IOException if the game is running or the file's bytes differ from
        // those read by ReadFile, which aborts AtomicWrite.
        JournalStore.AtomicWrite(path, bytes, () =>
        {
            if (running())
            {
                throw new IOException("Game started before the settings could be written.");
            }

            if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(original.Bytes))
            {
                throw new IOException("The graphics configuration changed during the operation.");
            }
        });
    }
}
