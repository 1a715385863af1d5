/*
 * Reads and rewrites one setting inside game config text in four formats: flat JSON objects, XML
 * elements, INI lines and Valve KeyValues pairs. Each format has a locator, either a
 * Utf8JsonReader scan or a regex built per key, and its Read and Write methods share it. A write
 * finds the value's exact span and splices new text into it, so the rest of the file keeps its
 * formatting. Writes throw KeyNotFoundException for keys the file lacks and reject duplicates that
 * make the target ambiguous. The three non-JSON writes accept only Guard-checked tokens, while the
 * JSON write requires text that parses to the old value's kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ellerio.Lite.Games;

public static class ConfigFormats
{
    // one property of a flat JSON object, key matched exactly; the new value must keep the
    // old value's JSON type (true and false count as one)
    public static string? ReadJsonValue(string text, string key)
    {
        // The span is raw JSON text, so a string setting comes back with its quotes, e.g.
        // "\"high\"" rather than high.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        (int start, int count, JsonValueKind kind)? found = FindJsonValue(bytes, key);

        return found is { } value
            ? Encoding.UTF8.GetString(bytes.AsSpan(value.start, value.count))
            : null;
    }

    public static string WriteJsonValue(string text, string key, string value)
    {
        // Reader offsets are UTF-8 byte positions, so the splice below cuts the byte array, not
        // the string, and decodes each side back.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        (int start, int count, JsonValueKind oldKind)? found = FindJsonValue(bytes, key);
        if (!found.HasValue)
        {
            throw Missing(key);
        }

        (int start, int count, JsonValueKind kind) oldValue = found.Value;
        using JsonDocument check = JsonDocument.Parse(value);
        if (check.RootElement.ValueKind != oldValue.kind
            && !(oldValue.kind is JsonValueKind.True or JsonValueKind.False
                && check.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False))
        {
            throw new FormatException($"Unexpected JSON setting type for {key}.");
        }

        return Encoding.UTF8.GetString(bytes.AsSpan(0, oldValue.start))
            + value
            + Encoding.UTF8.GetString(bytes.AsSpan(oldValue.start + oldValue.count));
    }

    private static (int start, int count, JsonValueKind kind)? FindJsonValue(byte[] bytes, string key)
    {
        var reader = new Utf8JsonReader(bytes);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new FormatException("Unexpected JSON settings root.");
        }

        (int start, int count, JsonValueKind kind)? result = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            // Compares the unescaped property name ordinally against key, so a differently cased
            // key does not match.
            bool isKey = reader.ValueTextEquals(key);
            // Moves onto the property's value token, which the match check below inspects.
            _ = reader.Read();
            if (isKey)
            {
                if (result is not null)
                {
                    throw new FormatException($"{key} appears more than once in the file.");
                }

                // Only a primitive can be rewritten in place; null, objects and arrays under the
                // key throw.
                JsonValueKind kind = reader.TokenType switch
                {
                    JsonTokenType.Number => JsonValueKind.Number,
                    JsonTokenType.String => JsonValueKind.String,
                    JsonTokenType.True => JsonValueKind.True,
                    JsonTokenType.False => JsonValueKind.False,
                    _ => throw new FormatException($"Unexpected JSON setting type for {key}.")
                };
                // BytesConsumed now points just past the value token. For {"fov": 90}, the token
                // starts at byte 8 and ends at byte 10, giving (8, 2, Number).
                result = ((int)reader.TokenStartIndex, (int)(reader.BytesConsumed - reader.TokenStartIndex), kind);
            }

            // For an object or array value this jumps to its end token, so nested property names
            // are never read as top-level keys; for primitives it does nothing.
            reader.Skip();
        }

        // The loop stops on the first token that is not a property name, which must be the root's
        // closing brace with nothing after it.
        if (reader.TokenType != JsonTokenType.EndObject || reader.Read())
        {
            throw new FormatException("Incomplete JSON settings.");
        }

        return result;
    }

    // ============================== the three textual formats this repo writes ==============================

    // returns null when the key has no value attribute at all
    public static string? ReadXmlValue(string text, string key)
    {
        MatchCollection matches = XmlElement(key).Matches(text);
        return Single(matches, key)?.Groups["v"].Value;
    }

    // throws KeyNotFoundException when the key is absent
    public static string WriteXmlValue(string text, string key, string value)
    {
        Guard(value);
        MatchCollection matches = XmlElement(key).Matches(text);
        // Zero matches yields null from Single, which becomes the missing-key exception here.
        Group group = (Single(matches, key) ?? throw Missing(key)).Groups["v"];
        return text[..group.Index] + value + text[(group.Index + group.Length)..];
    }

    // ini-style key=value lines (CRLF tolerated)
    public static string? ReadIniValue(string text, string key)
    {
        MatchCollection matches = IniLine(key).Matches(text);
        // If the same key appears more than once, accept only identical values;
        // otherwise the read is ambiguous.
        List<string> values = matches.Select(m => m.Groups["v"].Value.TrimEnd('\r')).Distinct(StringComparer.Ordinal).ToList();
        return values.Count switch
        {
            0 => null,
            1 => values[0],
            _ => throw new FormatException($"{key} appears more than once with different values.")
        };
    }

    public static string WriteIniValue(string text, string key, string value)
    {
        Guard(value);
        MatchCollection matches = IniLine(key).Matches(text);
        if (matches.Count == 0)
        {
            throw Missing(key);
        }

        // Run only for its ambiguity check: it throws if duplicate lines disagree, and the result
        // itself is discarded.
        _ = ReadIniValue(text, key);
        // Going from the last match backwards keeps earlier group indices valid after a
        // replacement changes the text's length.
        foreach (Match match in matches.Reverse())
        {
            Group group = match.Groups["v"];
            // Leaves a trailing '\r' in place: for "fov=90\r\n" the group "90\r" has length 3, but
            // only 2 characters are replaced.
            int length = group.Value.EndsWith('\r') ? group.Length - 1 : group.Length;
            text = text[..group.Index] + value + text[(group.Index + length)..];
        }

        return text;
    }

    // Valve's KeyValues, quoted key/value pairs on one line
    public static string? ReadVdfValue(string text, string key)
    {
        MatchCollection matches = VdfPair(key).Matches(text);
        return Single(matches, key)?.Groups["v"].Value;
    }

    public static string WriteVdfValue(string text, string key, string value)
    {
        Guard(value);
        MatchCollection matches = VdfPair(key).Matches(text);
        Group group = (Single(matches, key) ?? throw Missing(key)).Groups["v"];
        return text[..group.Index] + value + text[(group.Index + group.Length)..];
    }

    private static Match? Single(MatchCollection matches, string key) => matches.Count switch
    {
        0 => null,
        1 => matches[0],
        _ => throw new FormatException($"{key} appears more than once in the file.")
    };

    // Ellerio only ever writes token-shaped values: ASCII letters, digits, '-' or '.'.
    // An empty string is not a token.
    private static void Guard(string value)
    {
        // Without quotes, '<', '=' or line breaks, a written value cannot escape the XML
        // attribute, the VDF quotes or the INI line.
        if (value.Length == 0 || value.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.')))
        {
            throw new ArgumentException($"\"{value}\" is not a value Ellerio writes.", nameof(value));
        }
    }

    private static KeyNotFoundException Missing(string key) =>
        new($"{key} is not in the file; Ellerio does not add settings a game has not written itself.");

    /// <summary>
    /// Matches only a self-closing element whose sole attribute is value, e.g. &lt;Key
    /// value="1"/&gt;.
    /// </summary>
    private static Regex XmlElement(string key) => new(
        "<" + Regex.Escape(key) + "\\s+value=\"(?<v>[^\"]*)\"\\s*/>",
        RegexOptions.CultureInvariant);

    // the [^\n]*$ catches a final line with no terminating newline
    private static Regex IniLine(string key) => new(
        @"^[ \t]*" + Regex.Escape(key) + @"[ \t]*=(?<v>[^\n]*)$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// IgnoreCase makes the key match in any casing; the value cannot contain quotes or line
    /// breaks.
    /// </summary>
    private static Regex VdfPair(string key) => new(
        "\"" + Regex.Escape(key) + "\"[ \\t]+\"(?<v>[^\"\\r\\n]*)\"",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>
/// Positional record, so equality compares all four values; LauncherId is null when omitted.
/// </summary>
public sealed record Installation(string Folder, string Executable, string Source, string? LauncherId = null);
