using System.Security.Cryptography;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Creates and deletes the named keys of the machine's key storage.
/// </summary>
public interface ICryptoKeyService
{
    /// <summary>
    /// Creates the named machine CNG RSA key, replacing a key of that name.
    /// </summary>
    Result<RSA, CertificateServiceException> CreateCngKey(string keyName, int keyLength);

    /// <summary>
    /// Deletes the named machine CNG key; the value tells whether there was one.
    /// </summary>
    Result<bool, CertificateServiceException> DeleteCngKey(string keyName);

    /// <summary>
    /// Deletes the named machine CSP key container; the value tells whether there was one.
    /// </summary>
    Result<bool, CertificateServiceException> DeleteCspKey(string keyContainerName);
}
