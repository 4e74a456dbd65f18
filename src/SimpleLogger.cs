/*
 * Appends timestamped, level-tagged lines to one log file, serialising writes with a lock and
 * flushing after each line so the file stays current even if the process ends abruptly. A blank
 * path turns logging off. Otherwise the directory and file are created if needed when the logger
 * is built, and Dispose closes the file.
 */
using System;
using System.IO;
using System.Runtime.Versioning;

namespace Ixdalin.Vms.Installer.Utility;

[SupportedOSPlatform("windows")]
internal sealed class SimpleLogger : IDisposable
{
    private readonly StreamWriter? stream;

    private readonly object synchObj = new();

    public bool IsDisabled { get; }

    public SimpleLogger(string logFilePath)
    {
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            // The stream stays null and every Log call returns early, which is what makes the
            // stream! dereference below hold.
            IsDisabled = true;
            return;
        }

        // Get full path of the file.
        if (!Path.IsPathRooted(logFilePath))
        {
            // A relative path such as "log.txt" is resolved against the process's current
            // directory.
            logFilePath = Path.Combine(Environment.CurrentDirectory, logFilePath);
        }

        var directoryName = Path.GetDirectoryName(logFilePath);

        if (!Directory.Exists(directoryName))
        {
            _ = Directory.CreateDirectory(directoryName!);
        }

        // AppendText keeps entries from earlier runs and creates the file if it does not exist.
        stream = File.AppendText(logFilePath);
    }

    public void LogDebug(Exception? exception, string message)
    {
        Log("DEBUG", message, exception);
    }

    public void LogInfo(Exception? exception, string message)
    {
        Log("INFO", message, exception);
    }

    public void LogWarning(Exception? exception, string message)
    {
        Log("WARN", message, exception);
    }

    public void LogError(Exception? exception, string message)
    {
        Log("ERROR", message, exception);
    }

    private void Log(string logLevel, string message, Exception? exception)
    {
        if (IsDisabled)
        {
            return;
        }

        // The timestamp is local time in general date format, and an exception, when given,
        // follows a " - " separator on the same line.
        var logMessage = exception is not null
            ? $"{DateTime.Now:G} {logLevel} {message} - {exception}"
            : $"{DateTime.Now:G} {logLevel} {message}";

        lock (synchObj)
        {
            stream!.WriteLine(logMessage);
            stream.Flush();
        }
    }

    public void Dispose()
    {
        lock (synchObj)
        {
            // Taking the same lock stops the file from closing while another thread is partway
            // through a write.
            stream?.Close();
        }
    }
}
