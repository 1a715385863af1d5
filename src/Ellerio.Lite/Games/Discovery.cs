/*
 * Locates installed games on Windows and works out, for each one, an install folder and
 * executable, a settings file path, whether it is running and how to start it. Find reads
 * candidate folders from launcher registries, manifests and fixed-drive guesses. It wraps each
 * source in Safe, so a source that cannot be read contributes nothing, and passes every candidate
 * through Validate, which accepts a folder only when one of the game's executables exists there.
 * ConfigPath and LaunchTarget take an Installation produced this way and branch on the game id.
 * Several config lookups return null instead of guessing when more than one user's file matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Ellerio.Lite.Games;

/// <summary>Platform discovery.</summary>
[SupportedOSPlatform("windows")]
public static class Discovery
{

    /// <summary>
    /// These folder properties are resolved on every access rather than cached; Local is also the
    /// anchor for the LocalLow path built in RobRunConfig.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Data => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    private static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    /// <summary>
    /// Reads the launcher path from the current user's registry hive and gives null when the value
    /// is absent or not a string. Forward slashes become backslashes so later Path.Combine results
    /// use one separator style. Callers also treat a null result as a sign that the launcher is not
    /// present.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "This method is reached only through the SupportedOSPlatform(windows) discovery facade.")]
    private static string? SteamRoot => (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string)?.Replace('/', '\\');

    /// <summary>
    /// Returns null for blank or relative paths and for paths starting with \\, so network and
    /// device paths are never probed. Executables are tried in catalog order and the first one that
    /// exists wins. For example, with Executables [a.exe, b.exe] and only b.exe on disk, the result
    /// points to root\b.exe.
    /// </summary>
    public static Installation? Validate(Game game, string folder, string source = "manual", string? launcherId = null)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var root = Path.GetFullPath(folder);
        foreach (var exe in game.Executables)
        {
            var full = Path.Combine(root, exe);
            if (File.Exists(full)) return new(root, full, source, launcherId);
        }
        return null;
    }

    /// <summary>
    /// Builds at most one Installation per catalog game, keyed by game id. Games with no valid
    /// candidate are left out of the result.
    /// </summary>
    public static Dictionary<string, Installation> Find(IReadOnlyDictionary<string, string> manual)
    {
        // Each source is read once here, not once per game. Safe forces the lazy sources to
        // enumerate inside its catch, so an IO or parse failure yields an empty list instead of
        // stopping discovery.
        var steam = Safe(LauncherLibrary.Steam);
        var epic = Safe(LauncherLibrary.Epic);
        var rockstar = Safe(Rockstar);
        var riot = Safe(Riot);
        var result = new Dictionary<string, Installation>();
        foreach (var game in GameCatalog.All)
        {
            // Only these four ids map to a launcher id; every other game gets no hints from the
            // steam list.
            var steamId = game.Id switch { "cs2" => "730", "gta5-legacy" => "271590", "gta5-enhanced" => "3240220", "robrun" => GameCatalog.RobRunSteamId, _ => null };
            IEnumerable<InstalledGame> hints = steam.Where(item => item.Id == steamId && steamId != null);
            // The order of concatenation is the order of preference: launcher-id matches first,
            // then name matches, then registry entries.
            if (game.Id.StartsWith("gta5-", StringComparison.Ordinal)) hints = hints.Concat(epic.Where(item => item.Name.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase))).Concat(rockstar);
            // These three assignments replace the hints rather than add to them. For fivem the
            // only hint is one guessed folder, which Validate then confirms or drops.
            if (game.Id == "fortnite") hints = epic.Where(item => string.Equals(item.Id, "Fortnite", StringComparison.OrdinalIgnoreCase));
            if (game.Id == "valorant") hints = riot;
            if (game.Id == "fivem") hints = [new InstalledGame("FiveM", "Cfx.re", Path.Combine(Local, "FiveM"))];
            // Candidates that fail Validate become null and OfType drops them.
            var installs = hints.Select(item => Validate(game, item.InstallDir, item.Source, item.Id)).OfType<Installation>().ToList();
            var chosen = manual.TryGetValue(game.Id, out var folder) ? Validate(game, folder) : null;
            // A valid manual folder always goes first. If a detected install has the same folder,
            // compared case-insensitively, that detected record takes the front slot so its source
            // and launcher id are kept. Otherwise the manual record with source "manual" is used.
            // An invalid manual folder is ignored and detection decides.
            if (chosen != null) installs.Insert(0, installs.FirstOrDefault(item => item.Folder.Equals(chosen.Folder, StringComparison.OrdinalIgnoreCase)) ?? chosen);
            var first = installs.FirstOrDefault();
            if (first != null) result.Add(game.Id, first);
        }
        return result;
    }

    /// <summary>
    /// Maps a game id to its settings file, and unknown ids give null. The fixed paths are returned
    /// without checking that the file exists, while the helper methods return null when they cannot
    /// settle on one file.
    /// </summary>
    public static string? ConfigPath(Game game, Installation installation) => game.Id switch
    {
        "gta5-legacy" => Path.Combine(Documents, "Rockstar Games", "GTA V", "settings.xml"),
        "gta5-enhanced" => Path.Combine(Documents, "Rockstar Games", "GTAV Enhanced", "settings.xml"),
        "fortnite" => Path.Combine(Local, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini"),
        "fivem" => FiveMConfig(installation),
        "valorant" => ValorantConfig(),
        "cs2" => SteamConfig(),
        "robrun" => RobRunConfig(),
        _ => null,
    };
    /// <summary>
    /// Looks in LocalLow, which sits beside the local app data folder. With a nonzero active user
    /// it builds exactly one file name and returns it only if that file exists, with no fallback to
    /// scanning.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static string? RobRunConfig()
    {
        var directory = Path.Combine(Path.Combine(Path.GetDirectoryName(Local)!, "LocalLow"), "Kefir", "ROB RUN", "settings");
        if (!Directory.Exists(directory)) return null;
        using var process = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
        if (process?.GetValue("ActiveUser") is int user and not 0)
        {
            // The registry DWORD is read as unsigned before it is added to the fixed base, so an
            // ActiveUser of -1 becomes 4294967295 rather than a negative offset.
            var steamId = (76561197960265728UL + unchecked((uint)user)).ToString(CultureInfo.InvariantCulture);
            var specific = Path.Combine(directory, $"settings_steam_{GameCatalog.RobRunSteamId}_{steamId}.dat");
            return File.Exists(specific) ? specific : null;
        }
        // Without an active user, only files whose suffix parses as ulong count. A file is
        // returned only when exactly one matches; Take(2) is enough to tell one match from
        // several.
        var files = Directory.EnumerateFiles(directory, $"settings_steam_{GameCatalog.RobRunSteamId}_*.dat")
            .Where(file => ulong.TryParse(Path.GetFileNameWithoutExtension(file).AsSpan($"settings_steam_{GameCatalog.RobRunSteamId}_".Length), out _))
            .Take(2).ToArray();
        return files.Length == 1 ? files[0] : null;
    }

    /// <summary>
    /// Collects cs2_video.txt under every user folder. No match gives null and a single match is
    /// returned directly. With several matches the active user's folder decides, and without a
    /// usable active user the result is null.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static string? SteamConfig()
    {
        var root = SteamRoot;
        if (root == null) return null;
        var users = Path.Combine(root, "userdata");
        if (!Directory.Exists(users)) return null;
        var candidates = Directory.EnumerateDirectories(users)
            .Select(dir => Path.Combine(dir, "730", "local", "cfg", "cs2_video.txt"))
            .Where(File.Exists).ToArray();
        if (candidates.Length <= 1) return candidates.SingleOrDefault();
        using var active = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
        if (active?.GetValue("ActiveUser") is int user and not 0)
        {
            // The unsigned conversion keeps the folder name positive even when the registry value
            // is read as a negative int.
            var specific = Path.Combine(users, unchecked((uint)user).ToString(CultureInfo.InvariantCulture), "730", "local", "cfg", "cs2_video.txt");
            if (File.Exists(specific)) return specific;
        }
        return null;
    }

    /// <summary>
    /// Keeps only the per-user folders whose name starts with LastKnownUser; when that value is
    /// missing or blank, every folder is a candidate. Two or more matching settings files give
    /// null.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static string? ValorantConfig()
    {
        var root = Path.Combine(Local, "VALORANT", "Saved", "Config");
        if (!Directory.Exists(root)) return null;
        var localMachine = Path.Combine(root, "WindowsClient", "RiotLocalMachine.ini");
        var account = File.Exists(localMachine) ? ConfigFormats.ReadIniValue(File.ReadAllText(localMachine), "LastKnownUser") : null;
        var files = Directory.EnumerateDirectories(root)
            .Where(dir => string.IsNullOrWhiteSpace(account) || Path.GetFileName(dir).StartsWith(account, StringComparison.OrdinalIgnoreCase))
            .Select(dir => Path.Combine(dir, "Windows", "RiotUserSettings.ini")).Where(File.Exists).Take(2).ToArray();
        return files.Length == 1 ? files[0] : null;
    }

    /// <summary>
    /// Returns the roaming settings path only when the client ini's IVPath is a valid gta5-legacy
    /// folder; the returned file itself is not checked. Single throws unless the catalog has
    /// exactly one gta5-legacy entry.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static string? FiveMConfig(Installation installation)
    {
        var citizenIni = Path.Combine(installation.Folder, "FiveM.app", "CitizenFX.ini");
        var path = File.Exists(citizenIni) ? ConfigFormats.ReadIniValue(File.ReadAllText(citizenIni), "IVPath") : null;
        if (string.IsNullOrWhiteSpace(path) || Validate(GameCatalog.All.Single(g => g.Id == "gta5-legacy"), path) == null) return null;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CitizenFX", "gta5_settings.xml");
    }
    /// <summary>
    /// Names are compared case-insensitively, and a catalog name ending in * matches by prefix, so
    /// "Game*" also matches "GameLauncher". The finally block disposes every Process in the
    /// snapshot, even after an early true.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    public static bool Running(Game game)
    {
        var processes = Process.GetProcesses();
        try { return processes.Any(process => game.Processes.Any(name => name.EndsWith('*') ? process.ProcessName.StartsWith(name[..^1], StringComparison.OrdinalIgnoreCase) : process.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase))); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// The first rule that applies wins, so the order of checks is the priority. The folder is
    /// validated again because it may have changed since Find ran. Results use shell execute so URI
    /// schemes reach their registered handler.
    /// </summary>
    public static ProcessStartInfo? LaunchTarget(Game game, Installation install)
    {
        if (Validate(game, install.Folder) == null) return null;
        if (game.Id == "robrun") return SteamRoot == null ? null : new($"steam://rungameid/{GameCatalog.RobRunSteamId}") { UseShellExecute = true };
        if (install.Source == "Steam" && install.LauncherId is "730" or "271590" or "3240220") return new($"steam://rungameid/{install.LauncherId}") { UseShellExecute = true };
        // The id must be 1 to 129 ASCII letters, digits, '-' or '_', which go into the URI without
        // escaping. Any other id falls through to the later rules.
        if (install.Source == "Epic" && install.LauncherId is { Length: > 0 and < 130 } id && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) return new($"com.epicgames.launcher://apps/{id}?action=launch&silent=true") { UseShellExecute = true };
        if (game.Id == "fivem") return new(install.Executable) { WorkingDirectory = install.Folder, UseShellExecute = true };
        if (game.Id == "valorant")
        {
            // The client path comes from rc_default and is used only if it names
            // RiotClientServices.exe and exists; otherwise the result is null.
            var installs = Path.Combine(Data, "Riot Games", "RiotClientInstalls.json");
            if (!File.Exists(installs)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(installs));
            var path = document.RootElement.TryGetProperty("rc_default", out var value) ? value.GetString() : null;
            return path is { } client && Path.GetFileName(client).Equals("RiotClientServices.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(client) ? new(path) { UseShellExecute = true, Arguments = "--launch-product=valorant --launch-patchline=live" } : null;
        }
        // Reached for a cs2 install that did not come from the Steam source, such as a manual
        // folder.
        if (game.Id == "cs2" && SteamRoot != null) return new("steam://rungameid/730") { UseShellExecute = true };
        if (install.Source == "Rockstar" && File.Exists(Path.Combine(install.Folder, "PlayGTAV.exe"))) return new(Path.Combine(install.Folder, "PlayGTAV.exe")) { WorkingDirectory = install.Folder, UseShellExecute = true };
        return null;
    }

    /// <summary>
    /// Both the 64-bit and 32-bit registry views are checked, so one install can be yielded twice;
    /// Find keeps only the first valid one. As an iterator, none of this runs until Safe enumerates
    /// it.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static IEnumerable<InstalledGame> Rockstar()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var root = machine.OpenSubKey(@"SOFTWARE\Rockstar Games");
            if (root == null) continue;
            foreach (var name in root.GetSubKeyNames().Where(name => name.StartsWith("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase)))
            {
                using var entry = root.OpenSubKey(name);
                if (entry?.GetValue("InstallFolder") is string folder) yield return new(name, "Rockstar", folder);
            }
        }
    }
    /// <summary>
    /// First yields any install paths listed in the product settings file, with quotes trimmed and
    /// slashes turned into backslashes. It then yields a guessed folder on every ready fixed drive,
    /// and Validate later drops guesses that lack the executable.
    /// </summary>
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Discovery methods are reached only through the SupportedOSPlatform(windows) facade.")]
    private static IEnumerable<InstalledGame> Riot()
    {
        var settings = Path.Combine(Data, @"Riot Games\Metadata\valorant.live\valorant.live.product_settings.yaml");
        if (File.Exists(settings)) foreach (var line in File.ReadLines(settings).Select(line => line.TrimStart()).Where(line => line.StartsWith("product_install_full_path:", StringComparison.Ordinal)))
            yield return new("Valorant", "Riot", line["product_install_full_path:".Length..].Trim().Trim('"').Replace('/', '\\'));
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady))
            yield return new("Valorant", "Riot", Path.Combine(drive.RootDirectory.FullName, @"Riot Games\VALORANT\live"));
    }
    /// <summary>
    /// Enumerates the source inside the try, so exceptions raised during lazy enumeration are
    /// caught too. Only the listed IO, access, parse and security exceptions are swallowed; any
    /// other exception propagates.
    /// </summary>
    private static List<T> Safe<T>(Func<IEnumerable<T>> source)
    {
        var result = new List<T>();
        try { result.AddRange(source()); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or System.Security.SecurityException) { }
        return result;
    }
}
/// <summary>One normalized graphics setting across different title formats.</summary>
public sealed record GraphicsField(string Key, string? Low, string? Medium, string? High)
{
    /// <summary>
    /// Any preset other than Low, Medium or High throws ArgumentOutOfRangeException.
    /// </summary>
    public string? For(Preset preset) => preset switch { Preset.Low => Low, Preset.Medium => Medium, Preset.High => High, _ => throw new ArgumentOutOfRangeException(nameof(preset)) };

}
