/*
 * Turns Valve's brace-and-quote text into a tree of Vdf nodes and looks values up in it. Parse
 * threads one position through ParseBlock, which pairs tokens and recurses at each opening brace,
 * and Token. Lookups compare keys case-insensitively and take the first match of the wanted kind.
 */
using System.Text;

namespace Ellerio.Lite.Games;

/// <summary>
/// The brace-and-quote text format Steam and Source engine games use:
/// "key" "value" pairs, "key" { blocks }, // comments. Parsing it by hand
/// is what keeps the dependency list empty.
/// </summary>
public sealed class Vdf
{
    /// <summary>
    /// Entries in file order with duplicate keys kept; each value is a string or a nested Vdf.
    /// </summary>
    private readonly List<KeyValuePair<string, object>> _items = [];

    /// <summary>
    /// Returns the first string value under the key, or null if the key is absent or only names a
    /// block.
    /// </summary>
    public string? Get(string key)
        => _items.FirstOrDefault(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                      && i.Value is string).Value as string;

    public Vdf? Node(string key)
        => _items.FirstOrDefault(i => i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                      && i.Value is Vdf).Value as Vdf;

    /// <summary>
    /// Returns the block entries of the named node and skips its string values; empty when that
    /// node is missing.
    /// </summary>
    public IEnumerable<KeyValuePair<string, Vdf>> Children(string key)
        => Node(key)?._items.Where(i => i.Value is Vdf)
                            .Select(i => new KeyValuePair<string, Vdf>(i.Key, (Vdf)i.Value))
           ?? [];

    public static Vdf Parse(string text)
    {
        var pos = 0;
        return ParseBlock(text, ref pos);
    }

    private static Vdf ParseBlock(string s, ref int pos)
    {
        var node = new Vdf();
        while (true)
        {
            var key = Token(s, ref pos);
            // Null means the text ran out, so an unclosed block simply ends there.
            if (key is null or "}") return node;
            var value = Token(s, ref pos);
            if (value is null) return node;
            // For "a" { "b" "c" } this adds key a with a child holding b = c.
            node._items.Add(value == "{"
                ? new(key, ParseBlock(s, ref pos))
                : new KeyValuePair<string, object>(key, value));
        }
    }

    /// <summary>Next token: a quoted string, a bare word, or a brace.</summary>
    private static string? Token(string s, ref int pos)
    {
        while (pos < s.Length)
        {
            if (char.IsWhiteSpace(s[pos])) { pos++; continue; }
            if (s[pos] == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
            {
                while (pos < s.Length && s[pos] != '\n') pos++;
                continue;
            }
            break;
        }
        if (pos >= s.Length) return null;

        if (s[pos] is '{' or '}') return s[pos++].ToString();

        if (s[pos] == '"')
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < s.Length && s[pos] != '"')
            {
                // A backslash keeps the next character literally, so \" stays inside the string
                // and \n yields n.
                if (s[pos] == '\\' && pos + 1 < s.Length) { sb.Append(s[pos + 1]); pos += 2; }
                else sb.Append(s[pos++]);
            }
            pos++;
            return sb.ToString();
        }

        var start = pos;
        while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] is not ('{' or '}')) pos++;
        return s[start..pos];
    }
}
