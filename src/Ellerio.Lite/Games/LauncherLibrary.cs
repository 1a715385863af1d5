using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Ellerio.Lite.Games;

/// <summary>
/// Reads the Steam and Epic Games Store install lists out of their own
/// files and registry keys. No APIs, no logins, no assumptions about drive
/// letters or drive count: the registry is the authority on where Steam
/// lives. What Steam calls libraryfolders.vdf is not JSON at all.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class LauncherLibrary
{
    public static IEnumerable<InstalledGame> Steam()
    {
        // A missing key or a non-string value ends the sequence with no games, since Steam's own
        // path is the only source for the library list.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null)
            is not string raw) yield break;
        // SteamPath is stored with forward slashes; normalising keeps Distinct from treating the
        // same folder as two libraries.
        var root = raw.Replace('/', '\\');
        var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");

        // The root library is not always listed in libraryfolders.vdf, so it is added first and
        // duplicates are dropped below.
        var libraries = new List<string> { root };
        if (File.Exists(vdf))
            foreach (var (_, lib) in Vdf.Parse(File.ReadAllText(vdf)).Children("libraryfolders"))
                if (lib.Get("path") is { } p) libraries.Add(p.Replace("\\\\", "\\"));

        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            // Every app manifest in each library is read; the rest of the folder is not.
            foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var state = Vdf.Parse(File.ReadAllText(acf)).Node("AppState");
                var dir = state?.Get("installdir");
                string? name = state?.Get("name");
                if (dir is null || name is null) continue;
                // Redistributables, not games.
                if (name.StartsWith("Steamworks Common", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Executable stays null for Steam because the manifest names only the folder under
                // steamapps\common.
                yield return new(name, "Steam", Path.Combine(apps, "common", dir), null, state!.Get("appid"));
            }
        }
    }

    /// <summary>
    /// Only the named property needs an explicit name; the others rely on default case-sensitive
    /// matching.
    /// </summary>
    private sealed record EpicManifest(string? DisplayName, string? InstallLocation,
        string? LaunchExecutable, string? AppName,
        [property: JsonPropertyName("bIsIncompleteInstall")] bool? BIsIncompleteInstall);

    public static IEnumerable<InstalledGame> Epic()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) yield break;
        foreach (var item in Directory.EnumerateFiles(dir, "*.item"))
        {
            EpicManifest? m;
            try { m = JsonSerializer.Deserialize<EpicManifest>(File.ReadAllText(item)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { continue; }
            // Incomplete installs and entries with no location are skipped; a null flag counts as
            // complete.
            if (m?.InstallLocation is null || m.BIsIncompleteInstall == true) continue;
            // Name falls back to AppName, then to "?", so a game is never dropped for lacking a
            // display name.
            yield return new(m.DisplayName ?? m.AppName ?? "?", "Epic", m.InstallLocation,
                             m.LaunchExecutable is null ? null : Path.Combine(m.InstallLocation, m.LaunchExecutable),
                             m.AppName);
        }
    }
}
