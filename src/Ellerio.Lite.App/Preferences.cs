/*
 * Holds user settings serialized as JSON. Load returns defaults when the file is missing,
 * unreadable or malformed. Save writes a temporary file and moves it over the target, so a failed
 * write leaves the previous file intact.
 */
using System.IO;
using System.Text.Json;

namespace Ellerio.Lite.App;

internal sealed class Preferences
{
    /// <summary>
    /// Defaults come from the current UI culture and system animation setting whenever no saved
    /// value overrides them.
    /// </summary>
    public string Language { get; set; } = Locale.Match(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    public bool Sound { get; set; } = true;
    public bool ReducedMotion { get; set; } = !System.Windows.SystemParameters.ClientAreaAnimation;
    public Dictionary<string, string> Paths { get; set; } = [];
    public HashSet<string> AnalyticsUsers { get; set; } = [];
    public HashSet<string> FullNoticeSeen { get; set; } = [];

    public static Preferences Load(string path)
    {
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(path)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this));
        File.Move(temp, path, true);
    }
}
