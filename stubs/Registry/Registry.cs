// STAND-IN for the Windows registry (Microsoft.Win32.Registry), compiled into the core library only
// when it is not built on Windows, where the framework's registry throws PlatformNotSupportedException.
// Keys and their values live in one JSON file: {"HKEY_...\\Path": {"Name": "text" or 123}}, at the
// path in ELLERIO_REGISTRY, by default .ellerio/registry.json in the user's profile. Only the members
// the library calls are here; both registry views see the same keys.
using System.Text.Json;

namespace Microsoft.Win32;

internal enum RegistryHive { LocalMachine }

internal enum RegistryView { Registry64, Registry32 }

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");

    /// <summary>Null when the key is absent, the default when only the value is.</summary>
    public static object? GetValue(string keyName, string valueName, object? defaultValue)
        => RegistryKey.Read().ContainsKey(keyName) ? new RegistryKey(keyName).GetValue(valueName) ?? defaultValue : null;
}

internal sealed class RegistryKey : IDisposable
{
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    private readonly string _path;

    internal RegistryKey(string path) => _path = path;

    private static string File => Environment.GetEnvironmentVariable("ELLERIO_REGISTRY")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ellerio", "registry.json");

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => new("HKEY_LOCAL_MACHINE");

    public RegistryKey? OpenSubKey(string name)
    {
        var path = Child(name);
        return Read().Keys.Any(key => Names.Equals(key, path) || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(path) : null;
    }

    public RegistryKey CreateSubKey(string name)
    {
        var keys = Read();
        keys.TryAdd(Child(name), new(Names));
        Write(keys);
        return new RegistryKey(Child(name));
    }

    public string[] GetSubKeyNames() => Read().Keys
        .Where(key => key.StartsWith(_path + "\\", StringComparison.OrdinalIgnoreCase))
        .Select(key => key[(_path.Length + 1)..].Split('\\')[0])
        .Distinct(Names).ToArray();

    /// <summary>Values come back as they were stored: numbers as int, the rest as string.</summary>
    public object? GetValue(string name)
        => Read().GetValueOrDefault(_path) is { } values && values.TryGetValue(name, out var value)
            ? value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString()
            : null;

    public void SetValue(string name, object value)
    {
        var keys = Read();
        if (!keys.TryGetValue(_path, out var values)) keys[_path] = values = new(Names);
        values[name] = JsonSerializer.SerializeToElement(value);
        Write(keys);
    }

    public void Dispose() { }

    private string Child(string name) => _path + "\\" + name;

    internal static Dictionary<string, Dictionary<string, JsonElement>> Read()
    {
        var stored = System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(System.IO.File.ReadAllBytes(File)) ?? []
            : [];
        return stored.ToDictionary(key => key.Key, key => new Dictionary<string, JsonElement>(key.Value, Names), Names);
    }

    private static void Write(Dictionary<string, Dictionary<string, JsonElement>> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllBytes(File, JsonSerializer.SerializeToUtf8Bytes(keys));
    }
}
