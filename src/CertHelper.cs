/*
 * Wraps certificate store access, loading from files or embedded resources, server certificate
 * creation and private key permissions. Lookups first narrow with the store's subject-name search
 * and then keep only certificates whose simple common name is exactly equal. Each call opens a
 * store and closes it before returning, so results are copied into arrays inside the using block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Ixdalin.Vms.Installer.Utility
{
    internal static class CertHelper
    {
        /// <summary>
        /// Creates a <see cref="CertificateRequest"/> prepared for creating an X509 certificate
        /// that is signable for a server.
        /// </summary>
        /// <param name="rsaKeyPair">An RSA key pair that contains the public key material for the certificate.</param>
        /// <param name="commonName">A string that contains an X.500 distinguished name that represents
        /// the subject name on the certificate.</param>
        private static CertificateRequest CreateCertificateRequestForServer(RSA rsaKeyPair, string commonName)
        {
            // The subject is the given common name followed by fixed domain and
            // organizational-unit parts; the hash and padding come from Defines.
            var certReq = new CertificateRequest(
                new X500DistinguishedName(string.Format("CN={0},DC=Ixdalin,DC=DE,OU=Security Systems", commonName)),
                rsaKeyPair,
                Defines.ServerCertificate.HashAlgorithm,
                Defines.ServerCertificate.SignaturePadding);
            // Marks the certificate as not a certificate authority, so it cannot issue other
            // certificates; this extension is not critical.
            certReq.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));
            // Key usage is critical and is limited to digital signature, key encipherment and data
            // encipherment.
            certReq.CertificateExtensions.Add(
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature |
                    X509KeyUsageFlags.KeyEncipherment |
                    X509KeyUsageFlags.DataEncipherment,
                    true));
            // The enhanced key usage purposes come from Defines and are marked critical.
            certReq.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(Defines.ServerCertificate.Oids, true));
            // The subject key identifier is computed from the request's public key.
            certReq.CertificateExtensions.Add(
                new X509SubjectKeyIdentifierExtension(certReq.PublicKey, false));
            return certReq;
        }

        /// <summary>
        /// Checks its inputs, sets up an RSA key in a named machine-level key container, builds the
        /// request and signs it with the root certificate. It returns a certificate that carries
        /// the private key. The root must have a private key, or the signing step fails.
        /// </summary>
        public static X509Certificate2 CreateCertificateForServer(X509Certificate2 rootCaCert, string commonName, string keyContainerName, int keySizeInBits)
        {
            if (rootCaCert == null)
                throw new ArgumentNullException("rootCaCert");

            if (String.IsNullOrWhiteSpace(commonName))
                throw new ArgumentException("commonName");

            if (String.IsNullOrWhiteSpace(keyContainerName))
                throw new ArgumentException("keyContainerName");

            if (keySizeInBits < Defines.MinimumKeyLength)
                throw new ArgumentOutOfRangeException("keySizeInBits", keySizeInBits,
                    string.Format("Minimum key length: {0}", Defines.MinimumKeyLength));

            // UseMachineKeyStore places the container in the machine store instead of the current
            // user's, which is where GrantAccess later adds the Network Service rule.
            CspParameters cspParams = new CspParameters(Defines.ServerCertificate.CryptoServiceProviderTypeCode, "Microsoft Strong Cryptographic Provider", keyContainerName)
            {
                Flags = CspProviderFlags.UseMachineKeyStore
            };

            using (var rsa = new RSACryptoServiceProvider(keySizeInBits, cspParams))
            {
                var serverCertReq = CreateCertificateRequestForServer(rsa, commonName);

                // Signs with the issuer's private key. CertificateRequest.Create throws when the
                // issuer has no private key or when the requested validity falls outside the
                // issuer's own validity. The certificate it returns carries no private key.
                var serverCert = serverCertReq.Create(rootCaCert,
                    Defines.ServerCertificate.NotValidBefore,
                    Defines.ServerCertificate.NotValidAfter,
                    Defines.ServerCertificate.SerialNumber);

                // CopyWithPrivateKey returns a new certificate linked to the key; the certificate
                // from Create stays without it.
                return serverCert.CopyWithPrivateKey(rsa);
            }
        }

        /// <summary>
        /// Returns an array, so the result can be enumerated after the store is closed; an empty
        /// array means no match. Because validOnly is false, expired or untrusted certificates are
        /// included. A blank name throws ArgumentException.
        /// </summary>
        public static IEnumerable<X509Certificate2> FindCertificate(string commonName, StoreName storeName, StoreLocation storeLocation)
        {
            if (String.IsNullOrWhiteSpace(commonName))
                throw new ArgumentException("commonName");

            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates
                    .Find(X509FindType.FindBySubjectName, commonName, false)
                    .Cast<X509Certificate2>()
                    .Where(cert => GetCertificateCommonName(cert) == commonName)     /* Ensure a real match (not just a match of a sub part of the distinguished name, see https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509findtype#X509FindType_FindBySubjectName) */
                    .ToArray();
            }
        }

        /// <summary>
        /// Picks the single manifest resource whose name ends with the given name. With resources
        /// "A.pfx" and "BA.pfx", asking for "A.pfx" matches both, and SingleOrDefault throws
        /// InvalidOperationException; no match throws FileNotFoundException.
        /// </summary>
        static Stream GetResourceStream(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string fullResourceName = assembly.GetManifestResourceNames().SingleOrDefault(name => name.EndsWith(resourceName));
            if (fullResourceName == null)
                throw new FileNotFoundException("resourceName");
            return assembly.GetManifestResourceStream(fullResourceName);
        }

        /// <summary>
        /// Copies the whole resource stream into a byte array; both streams are disposed when the
        /// block ends.
        /// </summary>
        static byte[] LoadFromResource(string resourceName)
        {
            using (var ms = new MemoryStream())
            using (var fs = GetResourceStream(resourceName))
            {
                if (fs == null)
                    throw new FileNotFoundException("resourceName");
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The password may be null for files that have none.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromFile(string filePath, SecureString password = null)
        {
            if (String.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("filePath");

            return new X509Certificate2(filePath, password);
        }
        /// <summary>
        /// ".pfx" is added to the given name before the resource lookup.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromResource(string name, SecureString password = null)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentException("name");

            return new X509Certificate2(LoadFromResource(name + ".pfx"), password);
        }

        /// <summary>
        /// SimpleName without the issuer flag gives the subject's common name, which every name
        /// comparison in this class uses.
        /// </summary>
        public static string GetCertificateCommonName(X509Certificate2 cert)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");

            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        /// <summary>
        /// Adds cert to the store unless a certificate with the same thumbprint is already there.
        /// With removeObsolete, other certificates with the same common name but a different
        /// thumbprint are removed first, even when cert itself is already present. When
        /// storePrivateKey is false, only the public certificate is stored.
        /// </summary>
        public static void Install(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation, bool storePrivateKey, bool removeObsolete)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");

            var certCommonName = GetCertificateCommonName(cert);
            
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);

                var matchingCertsInStore = store.Certificates
                    .Find(X509FindType.FindBySubjectName, certCommonName, false)
                    .Cast<X509Certificate2>()
                    .Where(installedCert => GetCertificateCommonName(installedCert) == certCommonName)     /* Ensure a real match (not just a match of a sub part of the distinguished name, see https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509findtype#X509FindType_FindBySubjectName) */
                    .ToArray();

                var certIsAlreadyInStore = matchingCertsInStore
                    .Any(installedCert => cert.Thumbprint == installedCert.Thumbprint);


                if (removeObsolete)   // Remove certificates with the same common name but different thumbprint
                    foreach (var installedCert in matchingCertsInStore.Where(installedCert => cert.Thumbprint != installedCert.Thumbprint))
                        store.Remove(installedCert);

                if (certIsAlreadyInStore)
                    return;

                // Exporting as X509ContentType.Cert keeps only the public certificate, so the
                // stored copy has no private key; the caller's object is not changed.
                if (!storePrivateKey && cert.HasPrivateKey)
                    cert = new X509Certificate2(cert.Export(X509ContentType.Cert));

                store.Add(cert);
            }
        }

        /// <summary>
        /// Opens the store read-write and removes the entry that matches cert.
        /// </summary>
        public static void Deinstall(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");

            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
        }

        /// <summary>
        /// Removes every certificate with exactly this common name and keeps going past single
        /// failures. At the end it throws one AggregateException that holds all of them; no matches
        /// is a silent no-op.
        /// </summary>
        public static void DeinstallAll(string commonName, StoreName storeName, StoreLocation storeLocation)
        {
            if (String.IsNullOrWhiteSpace(commonName))
                throw new ArgumentException("commonName");

            ICollection<Exception> exceptions = Enumerable.Empty<Exception>().ToArray();

            foreach (var cert in FindCertificate(commonName, storeName, storeLocation))
            {
                try
                {
                    Deinstall(cert, storeName, storeLocation);
                }
                catch (Exception e)
                {
                    // The collection wraps an array, so Add would throw NotSupportedException;
                    // appending builds a new array each time instead.
                    exceptions = exceptions.Append(e).ToArray();
                }
            }

            if (exceptions.Any())
                throw new AggregateException(exceptions);
        }

        /// <summary>
        /// Builds an allow rule that gives the well-known account generic read rights and applies
        /// it to the certificate's private key container. A null domain works only for SIDs that
        /// need no domain, such as Network Service.
        /// </summary>
        public static void GrantAccess(X509Certificate2 cert, WellKnownSidType sidType)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");

            // https://stackoverflow.com/a/35660685
            var accessRule = new CryptoKeyAccessRule(
                new SecurityIdentifier(sidType, null),
                CryptoKeyRights.GenericRead,
                AccessControlType.Allow);

            GrantAccess(cert, accessRule);
        }
        
        /// <summary>
        /// Works only for keys held by a CryptoAPI provider: if PrivateKey is not an
        /// RSACryptoServiceProvider, it throws InvalidOperationException. It reopens the existing
        /// container with UseExistingKey, so no new key is generated, and passes the container's
        /// current security descriptor plus the new rule. Creating the provider writes that
        /// descriptor to the container, and the object is then disposed.
        /// </summary>
        static void GrantAccess(X509Certificate2 cert, CryptoKeyAccessRule accessRule)
        {
            var rsa = cert.PrivateKey as RSACryptoServiceProvider;
            if (rsa == null)
                throw new InvalidOperationException("Certificate has no associated private key!");

            var cspParams = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName, rsa.CspKeyContainerInfo.KeyContainerName)
            {
                Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                CryptoKeySecurity = rsa.CspKeyContainerInfo.CryptoKeySecurity
            };

            cspParams.CryptoKeySecurity.AddAccessRule(accessRule);
            
            new RSACryptoServiceProvider(cspParams).Dispose();
        }

        public static SecureString ToSecureString(string str)
        {
            if (str == null)
                return null;

            // Appends each character and then makes the string read-only; the caller owns the
            // result and must dispose it.
            var ss = new SecureString();
            Array.ForEach(str.ToArray(), ss.AppendChar);
            ss.MakeReadOnly();
            return ss;
        }
    }
}
