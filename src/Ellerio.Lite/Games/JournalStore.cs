using System.Text.Json;

namespace Ellerio.Lite.Games;

/// <summary>
/// One value Ellerio LITE wrote: the value before the tool touched it, the value seen just before a
/// pending write, the value written, and whether that write has not been confirmed yet.
/// </summary>
public sealed record ValueBackup(string? Original, string? Previous, string Applied, bool Pending);

/// <summary>
/// Everything needed to revert: graphics values by game id, then config file path, then setting key;
/// the games whose boost still holds; and the Game Mode value the boost replaced.
/// </summary>
public sealed class ValueJournal
{
    public Dictionary<string, Dictionary<string, Dictionary<string, ValueBackup>>> Graphics { get; set; } = [];
    public HashSet<string> ActiveGames { get; set; } = [];
    public ValueBackup? GameMode { get; set; }
}

/// <summary>
/// Keeps the journal as JSON in the data folder, always replaced whole.
/// </summary>
public sealed class JournalStore(string folder)
{
    private string Path => System.IO.Path.Combine(folder, "journal.json");

    /// <summary>
    /// No journal yet gives an empty one; an unreadable or malformed file throws.
    /// </summary>
    public ValueJournal Load()
    {
        if (!File.Exists(Path)) return new ValueJournal();
        var journal = JsonSerializer.Deserialize<ValueJournal>(File.ReadAllBytes(Path))
                      ?? throw new JsonException("Empty journal.");
        // JSON keeps no comparer, so file paths are made case-insensitive again, as Apply makes them.
        foreach (var game in journal.Graphics.Keys.ToList())
            journal.Graphics[game] = new(journal.Graphics[game], StringComparer.OrdinalIgnoreCase);
        return journal;
    }

    public void Save(ValueJournal journal)
    {
        Directory.CreateDirectory(folder);
        AtomicWrite(Path, JsonSerializer.SerializeToUtf8Bytes(journal), () => { });
    }

    /// <summary>
    /// Writes beside the target, runs check, then moves over the target. When anything throws, the
    /// target is untouched and the temporary file is gone.
    /// </summary>
    public static void AtomicWrite(string path, byte[] bytes, Action check)
    {
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            check();
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
