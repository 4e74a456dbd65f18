/*
 * Creates and deletes RSA keys in machine-wide key storage, wrapping each call in
 * CertificateHelper.Try so that errors become failed results. CNG keys go through one shared
 * provider field, so creation and deletion address the same storage. CSP containers are only
 * deleted here, never created. Both delete methods return false rather than a failure when the
 * named key is absent.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Works on the machine's CNG key storage and CSP key containers.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CryptoKeyService(DelegateLogger logger) : ICryptoKeyService
{
    /// <summary>
    /// PROV_RSA_FULL, the provider type of the earlier versions' key containers.
    /// </summary>
    private const int CspProviderType = 1;

    /// <summary>
    /// Used both to create keys and to check or open them for deletion. Changing it in only one
    /// place would make DeleteCngKey miss the keys CreateCngKey made.
    /// </summary>
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public Result<RSA, CertificateServiceException> CreateCngKey(string keyName, int keyLength)
    {
        return CertificateHelper.Try<RSA>($"create CNG key '{keyName}'", () =>
        {
            // MachineKey puts the key in machine storage, and OverwriteExistingKey replaces a key
            // of the same name instead of failing. The Length property takes the bit count as a
            // 4-byte integer: for example, 2048 becomes the bytes 00 08 00 00 on little-endian
            // Windows.
            var parameters = new CngKeyCreationParameters
            {
                Provider = Provider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey | CngKeyCreationOptions.OverwriteExistingKey,
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(keyLength), CngPropertyOptions.None) }
            };

            using var key = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);

            logger.LogInfo($"Created CNG key '{keyName}' ({keyLength} bits).");

            return new RSACng(key);
        });
    }

    public Result<bool, CertificateServiceException> DeleteCngKey(string keyName)
    {
        return CertificateHelper.Try($"delete CNG key '{keyName}'", () =>
        {
            // Checking first turns a missing key into a false result instead of an exception from
            // Open.
            if (!CngKey.Exists(keyName, Provider, CngKeyOpenOptions.MachineKey))
            {
                logger.LogDebug($"CNG key '{keyName}' does not exist; nothing to delete.");

                return false;
            }

            using var key = CngKey.Open(keyName, Provider, CngKeyOpenOptions.MachineKey);
            key.Delete();

            logger.LogInfo($"Deleted CNG key '{keyName}'.");

            return true;
        });
    }

    public Result<bool, CertificateServiceException> DeleteCspKey(string keyContainerName)
    {
        return CertificateHelper.Try($"delete CSP key container '{keyContainerName}'", () =>
        {
            var parameters = new CspParameters(CspProviderType)
            {
                KeyContainerName = keyContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey
            };

            RSACryptoServiceProvider provider;

            try
            {
                provider = new RSACryptoServiceProvider(parameters);
            }
            catch (CryptographicException)
            {
                // UseExistingKey makes a missing container throw instead of creating one.
                logger.LogDebug($"CSP key container '{keyContainerName}' does not exist; nothing to delete.");

                return false;
            }

            // Clearing a provider whose key is not persisted deletes the container.
            provider.PersistKeyInCsp = false;
            provider.Clear();

            logger.LogInfo($"Deleted CSP key container '{keyContainerName}'.");

            return true;
        });
    }
}
