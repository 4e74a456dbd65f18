namespace Ixdalin.Foundation.Core.Logging;

/// <summary>
/// Message levels, lowest first: a logger drops the messages below its own level.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
