/*
 * Installs, removes and checks the certificates that the program's server and client installations
 * need, and reports the outcome as the process exit code. Main parses the arguments into a mode
 * and option values, runs one handler, and prints the numeric and named code to stderr when the
 * result is not Success. A server install loads a root certificate and creates and stores a server
 * certificate signed by it. It then grants Network Service read access to the private key and
 * reuses the client path to put the root certificate(s) in the machine Root store. Remove and
 * verify look certificates up by common name only, and all store work goes through CertHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Vms.Installer.Utility
{
    class BvmsServicePreRequisitesInstaller
    {
        #region Enums

        /// <summary>
        /// Unknown is what parsing returns by default, and it makes Main print usage; each other
        /// member selects one handler in Main.
        /// </summary>
        enum InstallationMode
        {
            Unknown,
            Server,
            Client,
            Deinstall,
            Verification
        }

        /// <summary>
        /// Main returns these values as the process exit code, so their order fixes the numbers:
        /// Success is 0, InvalidArguments is 1, and so on up to CertVerificationFailed at 7.
        /// Reordering or inserting members changes the codes that callers see.
        /// </summary>
        enum ReturnCode
        {
            Success,
            InvalidArguments,
            PathOrFileNotFound,
            CertCreationFailed,
            SetAccessRightsFailed,
            CertInstallationFailed,
            CertDeinstallationFailed,
            CertVerificationFailed
        }

        #endregion


        #region Methods

        /// <summary>
        /// Returns 0 on success and otherwise the ReturnCode number; for example, an unknown
        /// command prints help and exits with 1.
        /// </summary>
        static int Main(string[] args)
        {
            string
                rootCaCertFilePath,
                rootCaCertPassword,
                rootCaCertCommonName,
                serverCertCommonName,
                serverCertKeyContainerName;
            bool
                excludeRootCaCertLegacy;

            // ReadParameters already fills in the default common names and key container name, so
            // the handlers below never see them blank; the root file path and password can still
            // be null.
            var mode = ReadParameters(args,
                out rootCaCertFilePath, out rootCaCertPassword, out rootCaCertCommonName,
                out excludeRootCaCertLegacy,
                out serverCertCommonName, out serverCertKeyContainerName);

            ReturnCode returnCode;
            switch (mode)
            {
                case InstallationMode.Server:
                {
                    returnCode = InstallCertServer(
                        rootCaCertFilePath, rootCaCertPassword,
                        serverCertCommonName, serverCertKeyContainerName,
                        excludeRootCaCertLegacy);
                    break;
                }
                case InstallationMode.Client:
                {
                    returnCode = InstallCertClient(
                        rootCaCertFilePath, rootCaCertPassword,
                        excludeRootCaCertLegacy);
                    break;
                }
                case InstallationMode.Deinstall:
                {
                    returnCode = DeinstallCerts(rootCaCertCommonName, serverCertCommonName);
                    break;
                }
                case InstallationMode.Verification:
                {
                    returnCode = VerifyCerts(rootCaCertCommonName, serverCertCommonName);
                    break;
                }
                // Reached for Unknown, which covers a missing command, an unrecognized token and
                // an option with no value.
                default:
                {
                    ShowHelp();
                    returnCode = ReturnCode.InvalidArguments;
                    break;
                }
            }

            // Success writes nothing here, so a caller can rely on the exit code alone.
            if (returnCode != ReturnCode.Success)
                Console.Error.WriteLine(string.Format("Finished with error code '{0}' ({1}).",
                    (int)returnCode, returnCode));
            return (int)returnCode;
        }

        /// <summary>
        /// Walks the arguments once, left to right; a command word sets the mode, and an option
        /// either sets a flag or takes the next argument as its value. Repeated commands or options
        /// are accepted and the last one wins, so "verify install-client" yields Client. Options
        /// that the chosen command does not use are parsed and then ignored.
        /// </summary>
        static InstallationMode ReadParameters(string[] args,
            out string rootCaCertFilePath, out string rootCaCertPassword, out string rootCaCertCommonName,
            out bool excludeRootCaCertLegacy,
            out string serverCertCommonName, out string serverCertKeyContainerName)
        {
            // All out parameters must be assigned before any return, including the early error
            // returns, so they are reset first.
            rootCaCertFilePath = rootCaCertPassword = rootCaCertCommonName = serverCertCommonName = serverCertKeyContainerName = null;
            excludeRootCaCertLegacy = false;
            var mode = InstallationMode.Unknown;

            // An option given as the last argument makes args[++i] throw IndexOutOfRangeException.
            // It is caught below and, like an unrecognized token, returns Unknown.
            try
            {
                for (int i = 0; i < args.Length; ++i)
                    switch (args[i])
                    {
                        case "install-client":
                        {
                            mode = InstallationMode.Client;
                            break;
                        }
                        case "install-server":
                        {
                            mode = InstallationMode.Server;
                            break;
                        }
                        case "remove":
                        {
                            mode = InstallationMode.Deinstall;
                            break;
                        }
                        case "verify":
                        {
                            mode = InstallationMode.Verification;
                            break;
                        }
                        case "-xl":
                        {
                            excludeRootCaCertLegacy = true;
                            break;
                        }
                        case "-pc":
                        {
                            rootCaCertFilePath = args[++i];
                            break;
                        }
                        case "-nr":
                        {
                            rootCaCertCommonName = args[++i];
                            break;
                        }
                        case "-pw":
                        {
                            rootCaCertPassword = args[++i];
                            break;
                        }
                        case "-ns":
                        {
                            serverCertCommonName = args[++i];
                            break;
                        }
                        case "-sk":
                        {
                            serverCertKeyContainerName = args[++i];
                            break;
                        }
                        default:
                        {
                            // Any token that is neither a command nor a known option, including a
                            // stray value, ends parsing; "install-client extra" returns Unknown.
                            return InstallationMode.Unknown;
                        }
                    }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Invalid parameters: " + e.Message);
                return InstallationMode.Unknown;
            }

            // Defaults are applied only after a successful parse, and they also replace values
            // that are given but blank, such as "-ns" followed by a whitespace-only argument.
            if (String.IsNullOrWhiteSpace(rootCaCertCommonName))
                rootCaCertCommonName = "BvmsRoot";

            if (String.IsNullOrWhiteSpace(serverCertCommonName))
                serverCertCommonName = "IxdalinVms";

            if (String.IsNullOrWhiteSpace(serverCertKeyContainerName))
                serverCertKeyContainerName = "IxdalinVmsKeys";

            // If options are given without a command word, the mode stays Unknown and Main shows
            // help.
            return mode;
        }

        /// <summary>
        /// Prints usage to standard output. The numbered placeholders are filled by position from
        /// the argument list below, so the literal text and the argument order must be edited
        /// together.
        /// </summary>
        static void ShowHelp()
        {
            // Uses the file name of the running assembly, so the examples show the real executable
            // name.
            string prog = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            Console.WriteLine(string.Format(@"
USAGE: {0} <COMMAND> [OPTIONS...]

COMMAND

 {1} : Install certificates required for server (CS or VMS).
      1) Creates derived certificate and stores it into {2}/{3}.
      2) Installs root certificate(s) into root store {4}/{5}.
    OPTIONS
      [{6} <common_name_of_server_cert>]
         Use this optional parameter to specify a custom common name for the derived server certificate.
      [{7} <path_to_root_pfx_file>]
         Use this optional parameter to specify a path to a root certificate to be used instead of the default one.
      [{8} <password_for_root_pfx_file>]
         Use this optional parameter to specify a password for the root certificate provided with '{9}' option.
      [{10} <key_container_name_of_server_cert>]
         Use this optional parameter to specify a custom key container name for the derived server certificate.
         (Default is ""{11}"".)
      [{12}]
         Use this optional parameter in order to not install the legacy root certificate.
    EXAMPLES
      {13} {14}
      {15} {16} {17} C:\CustomRootCert.pfx {18} MySecret {19} CustomServerCert

 {20} : Install certificate(s) required for client (CC or OC).
      Installs root certificate(s) into root store {21}/{22}.
    OPTIONS
      [{23} <path_to_root_pfx_file>]
         Use this optional parameter to specify a path to a root certificate to be used instead of the default one.
      [{24} <password_for_root_pfx_file>]
         Use this optional parameter to specify a password for the root certificate provided with '{25}' option.
      [{26}]
         Use this optional parameter in order to not install the legacy root certificate.
    EXAMPLES
      {27} {28}
      {29} {30} {31} C:\CustomRootCert.pfx {32} MySecret

 {33} : Deinstall root certificate(s) as well as server certificate (if any).
    OPTIONS
      [{34} <common_name_of_root_cert>]
         Use this optional parameter if root certificate has a common name different to '{35}'.
      [{36} <common_name_of_server_cert>]
         Use this optional parameter if server certificate has a common name different to '{37}'.
    EXAMPLES
      {38} {39}
      {40} {41} {42} CustomRootCert {43} CustomServerCert

 {44} : Verify root certificate installation and server certificate installation.

    OPTIONS
      [{45} <common_name_of_root_cert>]
         Use this optional parameter if root certificate has a common name different to '{46}'.
      [{47} <common_name_of_server_cert>]
         Use this optional parameter if server certificate has a common name different to '{48}'.
    EXAMPLES
      {49} {50}
      {51} {52} {53} CustomRootCert {54} CustomServerCert
",

            prog,
            "install-server", StoreName.My, StoreLocation.LocalMachine, StoreName.Root, StoreLocation.LocalMachine,
            "-ns", "-pc", "-pw", "-pc", "-sk", "IxdalinVmsKeys",
            "-xl",
            prog, "install-server", prog, "install-server", "-pc", "-pw", "-ns",
            "install-client", StoreName.Root, StoreLocation.LocalMachine,
            "-pc", "-pw", "-pc",
            "-xl",
            prog, "install-client", prog, "install-client", "-pc", "-pw",
            "remove", "-nr", "BvmsRoot", "-ns", "IxdalinVms",
            prog, "remove",
            prog, "remove", "-nr", "-ns",
            "verify", "-nr", "BvmsRoot", "-ns", "IxdalinVms",
            prog, "verify",
            prog, "verify", "-nr", "-ns"));
        }

        /// <summary>
        /// Looks for the root certificate by common name in both the machine AuthRoot and Root
        /// stores, and for the server certificate in the machine personal store. Success needs the
        /// root in either store and the server certificate, so a machine set up with install-client
        /// only gets CertVerificationFailed and the server message. Any exception from the lookups,
        /// such as one for a blank name, is printed and mapped to the same failure code.
        /// </summary>
        static ReturnCode VerifyCerts(string rootCaCertCommonName, string serverCertCommonName)
        {
            try
            {
                bool
                    hasRootCaCertInAuthRoot = CertHelper.FindCertificate(rootCaCertCommonName,
                        StoreName.AuthRoot, StoreLocation.LocalMachine).Any(),
                    hasRootCaCertInRoot = CertHelper.FindCertificate(rootCaCertCommonName,
                        StoreName.Root, StoreLocation.LocalMachine).Any(),
                    hasServerCert = CertHelper.FindCertificate(serverCertCommonName,
                        StoreName.My, StoreLocation.LocalMachine).Any();

                // The root counts as present if it is in either store; install-client writes to
                // Root only.
                bool
                    rootCaOk = hasRootCaCertInAuthRoot || hasRootCaCertInRoot;

                if (!rootCaOk)
                    Console.Error.WriteLine(string.Format("Root certificate '{0}' NOT installed! (Required by client & server installations.)", rootCaCertCommonName));
                if (!hasServerCert)
                    Console.Error.WriteLine(string.Format("Server certificate '{0}' NOT installed! (Required by server installations only.)", serverCertCommonName));

                // The & joins two booleans that are already computed, and both messages above have
                // been printed whatever this result is.
                return rootCaOk & hasServerCert ? ReturnCode.Success : ReturnCode.CertVerificationFailed;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Verification of certificates failed: " + e.Message);
                return ReturnCode.CertVerificationFailed;
            }
        }

        /// <summary>
        /// Removes every certificate with the given common names: first the server certificate from
        /// the machine personal store, then the root from Root and AuthRoot. The blank-name checks
        /// throw instead of returning a code; Main always passes defaulted names, so it never
        /// triggers them.
        /// </summary>
        static ReturnCode DeinstallCerts(string rootCaCertCommonName, string serverCertCommonName)
        {
            if (String.IsNullOrWhiteSpace(rootCaCertCommonName))
                throw new ArgumentException("rootCaCertCommonName");
            if (String.IsNullOrWhiteSpace(serverCertCommonName))
                throw new ArgumentException("serverCertCommonName");

            var serverCertDeinstalled = TryDeinstallCert(serverCertCommonName,
                StoreName.My, StoreLocation.LocalMachine);

            var rootCertDeinstalled = TryDeinstallCert(rootCaCertCommonName,
                StoreName.Root, StoreLocation.LocalMachine);

            // The AuthRoot result is ignored, so a failure there is printed but does not change
            // the exit code.
            TryDeinstallCert(rootCaCertCommonName, StoreName.AuthRoot, StoreLocation.LocalMachine);
            // Both removals have already run before this check, so a failure on the server
            // certificate does not stop the root removal.
            return serverCertDeinstalled & rootCertDeinstalled ? ReturnCode.Success : ReturnCode.CertDeinstallationFailed;
        }

        /// <summary>
        /// Returns false only when DeinstallAll reports per-certificate failures through an
        /// AggregateException, and prints each inner message. Finding nothing to remove counts as
        /// success. Any other exception, such as one from opening the store, passes on to the
        /// caller.
        /// </summary>
        private static bool TryDeinstallCert(string commonName, StoreName storeName, StoreLocation storeLocation)
        {
            try
            {
                CertHelper.DeinstallAll(commonName, storeName, storeLocation);
                return true;
            }
            catch (AggregateException e)
            {
                foreach (var innerException in e.InnerExceptions)
                    Console.Error.WriteLine(string.Format("Deinstallation of certificate '{0}' from store '{1}' failed: {2}",
                        commonName, storeName, innerException.Message));
                return false;
            }
        }

        /// <summary>
        /// Loads the root certificate from the given file, or from the embedded resource when no
        /// path is given. It also loads the embedded legacy root unless that is excluded, then
        /// installs each one into the machine Root store. Any load failure maps to
        /// PathOrFileNotFound and any install failure to CertInstallationFailed. All loading
        /// finishes before any install, so a bad file leaves the store untouched.
        /// </summary>
        static ReturnCode InstallCertClient(
            string rootCaCertFilePath, string rootCaCertPassword,
            bool excludeRootCaCertLegacy)
        {
            var rootCaCerts = new List<X509Certificate2>();

            try
            {
                X509Certificate2
                    rootCaCert = string.IsNullOrWhiteSpace(rootCaCertFilePath)
                        ? LoadRootCaCertificateFromResource("BvmsRoot")
                        : LoadRootCaCertificateFromFile(rootCaCertFilePath, rootCaCertPassword);
                rootCaCerts.Add(rootCaCert);
                // The legacy root is added even when a custom root file was given, unless -xl is
                // set.
                if (!excludeRootCaCertLegacy)
                {
                    X509Certificate2
                        rootCaCertLegacy = LoadRootCaCertificateFromResource("BvmsRootLegacy");
                    rootCaCerts.Add(rootCaCertLegacy);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Retrieving root certificate failed: " + e.Message);
                return ReturnCode.PathOrFileNotFound;
            }

            try
            {
                // Installs in list order and stops at the first failure, so the primary root may
                // already be stored when the legacy one fails. Because removeObsolete is false,
                // other Root certificates with the same common name are kept.
                foreach (var rootCaCert in rootCaCerts)
                    InstallRootCaCertificate(rootCaCert, false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Installation of root certificate failed: " + e.Message);
                return ReturnCode.CertInstallationFailed;
            }

            return ReturnCode.Success;
        }
        /// <summary>
        /// A null password gives a null SecureString, which the using statement accepts, so a file
        /// given without -pw is opened with no password. The SecureString is disposed once the
        /// certificate has been built.
        /// </summary>
        static X509Certificate2 LoadRootCaCertificateFromFile(string rootCaCertFilePath, string rootCaCertPassword)
        {
            using (var ss = CertHelper.ToSecureString(rootCaCertPassword))
                return CertHelper.LoadCertificateFromFile(rootCaCertFilePath, ss);
        }
        /// <summary>
        /// All embedded root certificates are opened with the same fixed password.
        /// </summary>
        static X509Certificate2 LoadRootCaCertificateFromResource(string name)
        {
            using (var ss = CertHelper.ToSecureString("<ROOT_PFX_PASSWORD>"))
                return CertHelper.LoadCertificateFromResource(name, ss);
        }
        
        /// <summary>
        /// Runs the server steps in order: load the root, create and install the server
        /// certificate, grant key access, then run the client steps. Each step returns its own code
        /// on failure, and the later steps do not run. InstallCertClient loads the root again, so
        /// the file or resource is read twice.
        /// </summary>
        static ReturnCode InstallCertServer(
            string rootCaCertFilePath, string rootCaCertPassword,
            string serverCertCommonName, string serverCertKeyContainerName,
            bool excludeRootCaCertLegacy)
        {
            X509Certificate2 rootCaCert;
            try
            {
                // The root must include its private key here, because the server certificate is
                // signed with it.
                rootCaCert = string.IsNullOrWhiteSpace(rootCaCertFilePath)
                    ? LoadRootCaCertificateFromResource("BvmsRoot")
                    : LoadRootCaCertificateFromFile(rootCaCertFilePath, rootCaCertPassword);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Retrieving server certificate failed: " + e.Message);
                return ReturnCode.PathOrFileNotFound;
            }

            X509Certificate2 serverCert;
            try
            {
                serverCert = InstallOrReplaceServerCertificate(rootCaCert, serverCertCommonName, serverCertKeyContainerName);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Creating server certificate failed: " + e.Message);
                return ReturnCode.CertCreationFailed;
            }

            // InstallOrReplaceServerCertificate either returns the created certificate or throws,
            // so this check only guards against a null return.
            if (serverCert != null)
            {
                try
                {
                    // Only an AggregateException maps to SetAccessRightsFailed. Other exceptions
                    // from GrantAccess, such as the InvalidOperationException for a missing
                    // private key, leave Main without being caught.
                    GrantServerCertificateAccessRights(serverCert);
                }
                catch (AggregateException e)
                {
                    foreach (var innerException in e.InnerExceptions)
                        Console.Error.WriteLine("Granting server certificate access rights failed: " + innerException.Message);
                    return ReturnCode.SetAccessRightsFailed;
                }
            }

            // The root certificates are installed last, so a failure here leaves the new server
            // certificate already installed.
            return InstallCertClient(
                rootCaCertFilePath, rootCaCertPassword,
                excludeRootCaCertLegacy);
        }

        /// <summary>
        /// Root store entries are added without a private key, and because removeObsolete is false,
        /// existing certificates with the same common name are kept.
        /// </summary>
        static void InstallRootCaCertificate(X509Certificate2 rootCaCert, bool removeObsolete)
        {
            CertHelper.Install(rootCaCert, StoreName.Root, StoreLocation.LocalMachine, false, removeObsolete);
        }

        /// <summary>
        /// Gives the built-in Network Service account read access to the certificate's private key
        /// container.
        /// </summary>
        static void GrantServerCertificateAccessRights(X509Certificate2 serverCert)
        {
            CertHelper.GrantAccess(serverCert, System.Security.Principal.WellKnownSidType.NetworkServiceSid);
        }

        /// <summary>
        /// Creates and signs a certificate on every call, then installs it with its private key in
        /// the machine personal store. With removeObsolete set to true, other certificates there
        /// with the same common name are deleted, so running install-server again replaces the old
        /// server certificate instead of adding copies.
        /// </summary>
        static X509Certificate2 InstallOrReplaceServerCertificate(X509Certificate2 rootCaCert, string serverCertCommonName, string serverCertKeyContainerName)
        {
            // This key length is also the minimum CreateCertificateForServer accepts; a smaller value throws.
            var serverCert = CertHelper.CreateCertificateForServer(rootCaCert, serverCertCommonName, serverCertKeyContainerName, Defines.ServerCertificate.KeyLength);
            CertHelper.Install(serverCert, StoreName.My, StoreLocation.LocalMachine, true, true);
            return serverCert;
        }
        #endregion
    }
}
