/*
 * Opens a fresh X509Store for each call and closes it when the call ends. Searches open the store
 * read-only and filter its certificates with the caller's predicate. Additions and removals go
 * through ChangeStore, which opens the store read-write. Every operation runs inside
 * CertificateHelper.Try. A store that cannot be opened, a throwing predicate or a rejected change
 * therefore yields a failed result carrying the action text instead of an exception.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Works on the certificate stores through <see cref="X509Store"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CertificateService(DelegateLogger logger) : ICertificateService
{
    public Result<X509Certificate2[], CertificateServiceException> FindCertificates(StoreName storeName, StoreLocation storeLocation, Func<X509Certificate2, bool> predicate)
    {
        return CertificateHelper.Try($"search the certificate store {storeLocation}\\{storeName}", () =>
        {
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);

            // ToArray runs the predicate over every certificate while the store is still open.
            // When nothing matches, the result is an empty array, not a failure.
            var certificates = store.Certificates.Where(predicate).ToArray();

            logger.LogDebug($"Found {certificates.Length} matching certificate(s) in {storeLocation}\\{storeName}.");

            return certificates;
        });
    }

    public Result<bool, CertificateServiceException> AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
    {
        return ChangeStore(
            $"add certificate '{CertificateHelper.ToLogString(certificate)}' to {storeLocation}\\{storeName}",
            storeName,
            storeLocation,
            store => store.Add(certificate),
            $"Added certificate '{CertificateHelper.ToLogString(certificate)}' to {storeLocation}\\{storeName}{(certificate.HasPrivateKey ? " with its private key" : string.Empty)}.");
    }

    public Result<bool, CertificateServiceException> RemoveCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
    {
        return ChangeStore(
            $"remove certificate '{CertificateHelper.ToLogString(certificate)}' from {storeLocation}\\{storeName}",
            storeName,
            storeLocation,
            store => store.Remove(certificate),
            $"Removed certificate '{CertificateHelper.ToLogString(certificate)}' from {storeLocation}\\{storeName}.");
    }

    private Result<bool, CertificateServiceException> ChangeStore(string action, StoreName storeName, StoreLocation storeLocation, Action<X509Store> change, string doneMessage)
    {
        return CertificateHelper.Try(action, () =>
        {
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            // The success message is logged only after the change returns. A failed add or remove
            // logs nothing here and yields a failed result.
            change(store);

            logger.LogInfo(doneMessage);

            return true;
        });
    }
}
