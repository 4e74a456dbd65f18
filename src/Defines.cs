/*
 * Constants for creating and installing certificates: a distinguished-name pattern, key-size floor
 * and password, plus the server certificate's provider, store, key, hash, usage, validity and
 * serial settings. It also defines the command-line verbs and switches, and the root CA names and
 * stores, including a legacy name kept in a separate store.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Vms.Installer.Utility
{
    internal static class Defines
    {
        /// <summary>
        /// {0} takes the CommonName of the certificate being built, e.g.
        /// "CN=IxdalinVms,DC=Ixdalin,DC=DE,OU=Security Systems".
        /// </summary>
        internal const string DistinguishedNamePattern = "CN={0},DC=Ixdalin,DC=DE,OU=Security Systems";
        /// <summary>
        /// Equals ServerCertificate.KeyLength, so the server key sits exactly at this floor.
        /// </summary>
        internal const int MinimumKeyLength = 3072;
        internal const string Password = "<password>";

        internal static class ServerCertificate
        {
            internal const string CommonName = "IxdalinVms";
            internal const string CryptoServiceProviderName = "Microsoft Strong Cryptographic Provider";
            internal const int CryptoServiceProviderTypeCode = 1; // For PROV_RSA_FULL.
            
            internal const StoreLocation DefaultStoreLocation = StoreLocation.LocalMachine;
            internal const StoreName DefaultStoreName = StoreName.My;
            internal const string KeyContainerName = "IxdalinVmsKeys";
            
            /// <summary>
            /// Paired with the PKCS#1 v1.5 padding below for RSA signing.
            /// </summary>
            internal static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA512;

            internal const int KeyLength = 3072;
            
            /// <summary>
            /// Permits signing and encrypting data and keys; Oids further limits use to server
            /// authentication.
            /// </summary>
            internal const X509KeyUsageFlags KeyUsageFlags = X509KeyUsageFlags.DataEncipherment 
                | X509KeyUsageFlags.KeyEncipherment 
                | X509KeyUsageFlags.DigitalSignature;
            
            internal static readonly OidCollection Oids = new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1") // "Server Authentication" as of https://oidref.com/1.3.6.1.5.5.7.3.1.
            };

            internal static readonly DateTimeOffset NotValidAfter = new DateTimeOffset(
                2029,   // Until the end of 2029.
                12,
                31,
                12, 0, 0,   // UTC.
                TimeSpan.Zero);

            /// <summary>
            /// Computed once, when this class is first initialized, from local time minus one day.
            /// The certificate is therefore already valid on machines whose clocks lag by less than
            /// a day.
            /// </summary>
            internal static readonly DateTimeOffset NotValidBefore = DateTimeOffset.Now.AddDays(-1);

            /// <summary>
            /// BitConverter yields four bytes in machine byte order, e.g. 01 00 00 00 on
            /// little-endian hardware.
            /// </summary>
            internal static readonly byte[] SerialNumber = BitConverter.GetBytes(1);
            
            internal static readonly RSASignaturePadding SignaturePadding = RSASignaturePadding.Pkcs1;
        }
        
        internal static class ProgramParam {
            /// <summary>
            /// Commands are bare words; the switches below all start with a dash.
            /// </summary>
            internal const string CmdClientInstall = "install-client";
            internal const string CmdDeinstall = "remove";
            internal const string CmdServerInstall = "install-server";
            internal const string CmdVerify = "verify";
            internal const string SwitchExcludeRootCertLegacy = "-xl";
            internal const string SwitchRootCertCommonName = "-nr";
            internal const string SwitchRootCertFilePath = "-pc";
            internal const string SwitchRootCertPassword = "-pw";
            internal const string SwitchServerCertCommonName = "-ns";
            internal const string SwitchServerCertKeyContainerName = "-sk";
        }

        internal static class RootCaCertificate
        {
            internal const string CommonName = "BvmsRoot";

            internal const StoreLocation DefaultStoreLocation = StoreLocation.LocalMachine;
            internal const StoreName DefaultStoreName = StoreName.Root;
            
            internal const string LegacyName = "BvmsRootLegacy";
            /// <summary>
            /// The legacy root certificate goes to the AuthRoot store, separate from the Root store
            /// used by default.
            /// </summary>
            internal const StoreName LegacyStoreName = StoreName.AuthRoot;
        }
    }
}
