/*
 * Console entry point that maps one command-line action to a Commands method and turns its success
 * into the process exit code. Main lowercases the arguments and builds a file logger. It wraps
 * that logger in a DelegateLogger whose level is Debug only when --debug is given, and hands it to
 * the key service, the certificate service and Commands.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;

namespace Ixdalin.Vms.Installer.Utility;

/// <summary>
/// Entry-point for Ixdalin.Vms.Installer.Utility console application.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Program
{
    private const int SucceededErrorLevel = 0;
    /// <summary>
    /// Both failure codes are -1, so callers see the same exit code for bad arguments and for a
    /// failed action.
    /// </summary>
    private const int FailedErrorLevel = -1;
    private const int WrongParametersErrorLevel = -1;

    /// <summary>
    /// Log lines from every run are appended to this one file under the machine-wide application
    /// data folder.
    /// </summary>
    private static readonly string LogFilePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ixdalin",
            "VMS",
            "Log",
            "BvmsSvcPreReqInstaller.log");

        #region Main
    public static int Main(string[] args)
    {
        args = args.Select(arg => arg.ToLower(CultureInfo.InvariantCulture)).ToArray();

        // No arguments or more than two prints usage. The action is always the first argument, and
        // a second argument other than --debug is ignored; for example, "--debug install-server"
        // selects the action "--debug", which falls to the default case.
        if (args.Length is > 2 or 0)
        {
            ShowHelp();
            return WrongParametersErrorLevel;
        }

        var action = args[0].ToLower(CultureInfo.InvariantCulture);
        var logLevel = !args.Contains("--debug") ? LogLevel.Info : LogLevel.Debug;

        // Disposed when Main returns, after the command finishes, which closes the log file.
        using var logger = new SimpleLogger(LogFilePath);

        var delegateLogger = new DelegateLogger(logLevel, logger.LogDebug, logger.LogInfo, logger.LogWarning, logger.LogError);
        var cryptoKeyService = new CryptoKeyService(delegateLogger);
        var certificateService = new CertificateService(delegateLogger);

        var commands = new Commands(delegateLogger, certificateService, cryptoKeyService);

        bool succeeded;

        switch (action)
        {
            case "install-client":
                succeeded = commands.InstallClient();
                break;
            case "install-server":
                succeeded = commands.InstallServer();
                break;
            case "uninstall":
                succeeded = commands.Uninstall();
                break;
            default:
                // An unknown action prints usage and exits with FailedErrorLevel.
                ShowHelp();
                succeeded = false;
                break;
        }

        return succeeded
            ? SucceededErrorLevel
            : FailedErrorLevel;
    }

    /// <summary>
    /// Shows the help output.
    /// </summary>
    private static void ShowHelp()
    {
        // Uses the running executable's file name so the usage line matches how the tool was
        // started.
        var exeFile = Path.GetFileName(Environment.ProcessPath);

        Console.WriteLine(@$"
USAGE: {exeFile} <install-client|install-server|uninstall> [--debug]

   install-client   Install client certificates.
   install-server   Install server certificates.
   uninstall        Uninstall certificates.

   --debug          Enable debug logging level.
");
    }
        #endregion
}
