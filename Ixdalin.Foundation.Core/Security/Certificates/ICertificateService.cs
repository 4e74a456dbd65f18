using System;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Finds, adds and removes certificates in the system's certificate stores.
/// </summary>
public interface ICertificateService
{
    Result<X509Certificate2[], CertificateServiceException> FindCertificates(StoreName storeName, StoreLocation storeLocation, Func<X509Certificate2, bool> predicate);

    /// <summary>
    /// Adds the certificate, with its private key if it has one.
    /// </summary>
    Result<bool, CertificateServiceException> AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation);

    Result<bool, CertificateServiceException> RemoveCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation);
}
