using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using System.Xml;
using Microsoft.Win32;

namespace Ellerio.Lite.Games;

/// <summary>One step of a boost or revert, with how many values it counts, if any.</summary>
public sealed record BoostStep(string Key, StepStatus Status, int Count = 0);

/// <summary>
/// Applies a preset to a game's own settings file and switches on Windows Game Mode, journaling
/// both so that a revert puts back only what this tool wrote.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class BoostEngine(JournalStore store)
{
    private const string GameBar = @"Software\Microsoft\GameBar", AutoGameMode = "AutoGameModeEnabled";
    private readonly GraphicsEngine _graphics = new(store);

    public Task<IReadOnlyList<BoostStep>> ApplyAsync(Game game, Installation installation, Preset preset)
    {
        var path = Discovery.ConfigPath(game, installation);
        // No settings file means nothing is written, and nothing runs behind the failed step.
        if (path is null || !File.Exists(path)) return Steps(new BoostStep("Graphics", StepStatus.Failed));
        ValueJournal journal;
        GraphicsResult result;
        try
        {
            journal = store.Load();
            result = _graphics.Apply(journal, game, path, preset, () => Discovery.Running(game));
        }
        catch (Exception ex) when (Unreadable(ex))
        {
            return Steps(new BoostStep("Graphics", StepStatus.Failed));
        }
        return Steps(Report(result), GameModeOn(journal, game));
    }

    public IReadOnlyList<BoostStep> Revert(Game game)
    {
        ValueJournal journal;
        GraphicsResult result;
        try
        {
            journal = store.Load();
            result = _graphics.Revert(journal, game, () => Discovery.Running(game));
        }
        catch (Exception ex) when (Unreadable(ex))
        {
            return [new BoostStep("Graphics", StepStatus.Failed)];
        }
        return [Report(result), GameModeBack(journal, game)];
    }

    private static Task<IReadOnlyList<BoostStep>> Steps(params BoostStep[] steps) => Task.FromResult<IReadOnlyList<BoostStep>>(steps);

    private static bool Unreadable(Exception ex) => ex is IOException or UnauthorizedAccessException or FormatException
        or KeyNotFoundException or ArgumentException or JsonException or XmlException
        or System.Text.RegularExpressions.RegexMatchTimeoutException;

    /// <summary>
    /// Settings the player changed and that were left alone come first; then the settings written.
    /// </summary>
    private static BoostStep Report(GraphicsResult result) =>
        result.Conflicts > 0 ? new("Graphics", StepStatus.Conflict, result.Conflicts)
        : result.Changed > 0 ? new("Graphics", StepStatus.Changed, result.Changed)
        : new("Graphics", StepStatus.Unchanged);

    private BoostStep GameModeOn(ValueJournal journal, Game game)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GameBar);
            var current = key.GetValue(AutoGameMode);
            var status = StepStatus.Unchanged;
            // An absent value means Game Mode is on.
            if (current is not null and not 1)
            {
                key.SetValue(AutoGameMode, 1);
                // The earliest original is kept when another game's boost already switched it on.
                journal.GameMode ??= new ValueBackup(Convert.ToString(current, CultureInfo.InvariantCulture), null, "1", false);
                status = StepStatus.Changed;
            }
            journal.ActiveGames.Add(game.Id);
            store.Save(journal);
            return new("GameMode", status);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return new("GameMode", StepStatus.Manual);
        }
    }

    private BoostStep GameModeBack(ValueJournal journal, Game game)
    {
        journal.ActiveGames.Remove(game.Id);
        var status = StepStatus.Unchanged;
        // Game Mode stays on while any other boosted game is still active.
        if (journal.ActiveGames.Count == 0 && journal.GameMode is { } backup)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(GameBar);
                var current = Convert.ToString(key.GetValue(AutoGameMode), CultureInfo.InvariantCulture) ?? "";
                if (GraphicsEngine.WasOurs(backup, current))
                {
                    key.SetValue(AutoGameMode, int.Parse(backup.Original!, CultureInfo.InvariantCulture));
                    status = StepStatus.Changed;
                }
                else status = StepStatus.Conflict;
                journal.GameMode = null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
            {
                status = StepStatus.Manual;
            }
        }
        store.Save(journal);
        return new("GameMode", status);
    }
}
