/*
 * Enums for config file formats and Low, Medium and High presets.
 */
namespace Ellerio.Lite.Games;

public enum ConfigFormat
{
    Ini    = 0,
    Valve  = 1,
    Xml    = 2,
    Json   = 3,
}

public enum Preset
{
    Low     = 0,
    Medium  = 1,
    High    = 2,
}
