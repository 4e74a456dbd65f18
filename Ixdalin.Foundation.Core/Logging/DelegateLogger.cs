using System;

namespace Ixdalin.Foundation.Core.Logging;

/// <summary>
/// Hands each message at or above the given level to the delegate of its level.
/// </summary>
public sealed class DelegateLogger(
    LogLevel logLevel,
    Action<Exception?, string> debug,
    Action<Exception?, string> info,
    Action<Exception?, string> warning,
    Action<Exception?, string> error)
{
    public void LogDebug(string message) => Log(LogLevel.Debug, debug, null, message);

    public void LogInfo(string message) => Log(LogLevel.Info, info, null, message);

    public void LogWarning(string message) => Log(LogLevel.Warning, warning, null, message);

    /// <summary>
    /// Logs the exception's message, with the exception that caused it.
    /// </summary>
    public void LogError(Exception exception) => Log(LogLevel.Error, error, exception.InnerException, exception.Message);

    private void Log(LogLevel messageLevel, Action<Exception?, string> target, Exception? exception, string message)
    {
        if (messageLevel >= logLevel)
        {
            target(exception, message);
        }
    }
}
