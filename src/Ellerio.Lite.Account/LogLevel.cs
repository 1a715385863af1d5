/*
 * Log severities, ordered from Debug (0) to Fatal (4).
 */
namespace Ellerio.Lite.Account;

public enum LogLevel { Debug, Info, Warn, Error, Fatal }
