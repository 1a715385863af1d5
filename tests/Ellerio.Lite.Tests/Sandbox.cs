/*
 * Gives each test its own temporary folder that stands in for the user profile, and points HOME
 * and ELLERIO_REGISTRY at it while clearing XDG_DATA_HOME and XDG_CONFIG_HOME. The registry is a
 * JSON file that maps key paths to value names and values. Environment variables and the current
 * directory are shared by the whole process, so the assembly attribute runs tests one at a time.
 * Dispose restores the saved variables and deletes the folder.
 */
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellerio.Lite.Tests;

/// <summary>
/// A temporary user profile for one test: home folders, the registry stand-in's file and a data
/// folder; the process environment points at it until the test ends.
/// </summary>
public sealed class Sandbox : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "ELLERIO_REGISTRY", "ELLERIO_AUTH_URL"];
    /// <summary>
    /// The values are captured when the field initializes, before the constructor changes them, so
    /// Dispose can restore them exactly, including null.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("ellerio-").FullName;
    public string Data => Path.Combine(Root, "data");
    private string RegistryFile => Path.Combine(Root, "registry.json");

    public Sandbox()
    {
        foreach (var folder in new[] { "Documents", ".local/share", ".config", "data" })
            Directory.CreateDirectory(Path.Combine(Root, folder));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("ELLERIO_REGISTRY", RegistryFile);
    }

    /// <summary>
    /// Creates any missing parent folders; the default text makes an empty file, enough for
    /// executables that are only checked for existence.
    /// </summary>
    public string File(string relative, string text = "")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Reads the whole file, sets one value and writes it all back; a missing file or key starts
    /// empty.
    /// </summary>
    public void Registry(string key, string name, object value)
    {
        var keys = System.IO.File.Exists(RegistryFile)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(System.IO.File.ReadAllText(RegistryFile))!
            : [];
        if (!keys.TryGetValue(key, out var values)) keys[key] = values = [];
        values[name] = value;
        System.IO.File.WriteAllText(RegistryFile, JsonSerializer.Serialize(keys));
    }

    /// <summary>
    /// ToString on the JSON element gives a number's raw text, so a stored 0 reads back as "0"; a
    /// missing file, key or name gives null.
    /// </summary>
    public string? Registry(string key, string name) =>
        System.IO.File.Exists(RegistryFile)
        && JsonDocument.Parse(System.IO.File.ReadAllText(RegistryFile)).RootElement.TryGetProperty(key, out var values)
        && values.TryGetProperty(name, out var value) ? value.ToString() : null;

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // Deletes recursively, so everything a test created under the root goes with it.
        Directory.Delete(Root, true);
    }
}
