namespace Ellerio.Lite.Games;

/// <summary>One installed game found on this machine, however it got there.</summary>
internal sealed record InstalledGame(string Name, string Source, string InstallDir, string? Executable = null, string? Id = null);
