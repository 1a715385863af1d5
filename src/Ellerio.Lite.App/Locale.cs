/*
 * Loads string tables from embedded JSON resources and looks text up in the selected language,
 * then English, then the key itself. Until Set is called the selected table is empty, so English
 * answers every lookup.
 */
using System.Text.Json;

namespace Ellerio.Lite.App;

internal sealed class Locale
{
    public static readonly (string Code, string Name)[] Languages = [("en", "English"), ("de", "Deutsch"), ("ru", "Русский"), ("fr", "Français"), ("es", "Español"), ("pt", "Português"), ("tr", "Türkçe"), ("pl", "Polski")];
    private readonly Dictionary<string, string> _english = Read("en");
    private Dictionary<string, string> _selected = [];
    private System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// Null or unlisted codes fall back to "en".
    /// </summary>
    public static string Match(string? code) => Languages.Any(item => item.Code == code) ? code! : "en";
    public void Set(string code) { _culture = System.Globalization.CultureInfo.GetCultureInfo(Match(code)); _selected = _culture.Name == "en" ? _english : Read(_culture.Name); }
    public string Text(string key, params object[] args)
    {
        string text = _selected.GetValueOrDefault(key) ?? _english.GetValueOrDefault(key) ?? key;
        // Only formats when arguments are given, so braces in argument-less text pass through
        // unchanged.
        return args.Length == 0 ? text : string.Format(_culture, text, args);
    }
    private static Dictionary<string, string> Read(string code)
    {
        using var stream = typeof(Locale).Assembly.GetManifestResourceStream($"Ellerio.Lite.App.Locale.{code}.json");
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
