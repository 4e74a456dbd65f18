using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// A kind of certificate: its subject name, the stores it lives in and the keys that belong to it.
/// Its certificates are those in its stores whose subject name equals its id's.
/// </summary>
[SupportedOSPlatform("windows")]
public class CertificateDescriptor(CertificateInfo certificateInfo)
{
    /// <summary>
    /// The services and logger the descriptors work through.
    /// </summary>
    public sealed class Context(DelegateLogger logger, ICertificateService certificateService, ICryptoKeyService cryptoKeyService)
    {
        public DelegateLogger Logger { get; } = logger;

        public ICertificateService CertificateService { get; } = certificateService;

        public ICryptoKeyService CryptoKeyService { get; } = cryptoKeyService;
    }

    public CertificateInfo CertificateInfo { get; } = certificateInfo;

    /// <summary>
    /// Removes this descriptor's certificates, or those of them that pass <paramref name="filter"/>,
    /// from all its stores; the value is how many were removed.
    /// </summary>
    public Result<int, CertificateServiceException> UninstallCertificates(Context context, Func<X509Certificate2, bool>? filter)
    {
        var removed = 0;

        foreach (var storeName in CertificateInfo.StoreNames)
        {
            var found = FindCertificates(context, storeName, filter ?? (_ => true));

            if (!found.IsOk)
            {
                return found.Error;
            }

            foreach (var certificate in found.Value)
            {
                var result = context.CertificateService.RemoveCertificate(certificate, storeName, CertificateInfo.StoreLocation);

                if (!result.IsOk)
                {
                    return result.Error;
                }

                removed++;
            }
        }

        return removed;
    }

    public Result<bool, CertificateServiceException> DeleteCngKey(Context context)
    {
        if (CertificateInfo.CngKeyName is not { } keyName)
        {
            return false;
        }

        return context.CryptoKeyService.DeleteCngKey(keyName);
    }

    public Result<bool, CertificateServiceException> DeleteCspKey(Context context)
    {
        if (CertificateInfo.CspKeyContainerName is not { } keyContainerName)
        {
            return false;
        }

        return context.CryptoKeyService.DeleteCspKey(keyContainerName);
    }

    /// <summary>
    /// Returns the newest certificate with a private key in the first store that passes
    /// <paramref name="isUsable"/>; else creates the CNG key, has <paramref name="create"/> make the
    /// certificate with it, and adds that to every store, with its key to the first only.
    /// </summary>
    protected Result<X509Certificate2, CertificateServiceException> CreateOrRotateCertificate(
        Context context,
        int keyLength,
        Func<X509Certificate2, bool> isUsable,
        Func<RSA, X509Certificate2> create)
    {
        var keyStoreName = CertificateInfo.StoreNames[0];
        var found = FindCertificates(context, keyStoreName, _ => true);

        if (!found.IsOk)
        {
            return found.Error;
        }

        if (found.Value.Where(certificate => certificate.HasPrivateKey && isUsable(certificate)).MaxBy(certificate => certificate.NotBefore) is { } usable)
        {
            context.Logger.LogInfo($"Keeping certificate '{CertificateHelper.ToLogString(usable)}'.");

            return usable;
        }

        if (found.Value.Length > 0)
        {
            context.Logger.LogWarning($"None of the {found.Value.Length} stored certificate(s) matching '{CertificateInfo.Id}' is usable; creating a new one.");
        }
        else
        {
            context.Logger.LogInfo($"No certificate matching '{CertificateInfo.Id}' is stored; creating a new one.");
        }

        var key = context.CryptoKeyService.CreateCngKey(CertificateInfo.CngKeyName!, keyLength);

        if (!key.IsOk)
        {
            return key.Error;
        }

        using var rsa = key.Value;
        var created = CertificateHelper.Try($"create certificate '{CertificateInfo.Id}'", () => create(rsa));

        if (!created.IsOk)
        {
            return created.Error;
        }

        foreach (var storeName in CertificateInfo.StoreNames)
        {
            var certificate = storeName == keyStoreName
                ? created.Value
                : X509CertificateLoader.LoadCertificate(created.Value.RawData);
            var added = context.CertificateService.AddCertificate(certificate, storeName, CertificateInfo.StoreLocation);

            if (!added.IsOk)
            {
                return added.Error;
            }
        }

        return created.Value;
    }

    /// <summary>
    /// A request for a certificate with this descriptor's subject name and the given key.
    /// </summary>
    protected CertificateRequest CreateRequest(RSA key, HashAlgorithmName hashAlgorithm)
    {
        var request = new CertificateRequest(CertificateInfo.Id.SubjectName, key, hashAlgorithm, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        return request;
    }

    /// <summary>
    /// A day before the verification time, so a certificate made now is valid on machines whose
    /// clocks lag or sit in earlier time zones.
    /// </summary>
    protected static DateTimeOffset GetNotBefore(CertificateVerificationOptions options)
    {
        return new DateTimeOffset(options.VerificationTime.ToUniversalTime()).AddDays(-1);
    }

    private Result<X509Certificate2[], CertificateServiceException> FindCertificates(Context context, StoreName storeName, Func<X509Certificate2, bool> filter)
    {
        return context.CertificateService.FindCertificates(
            storeName,
            CertificateInfo.StoreLocation,
            CertificatePredicates.And(CertificatePredicates.MatchesCertificateId(CertificateInfo.Id), filter));
    }
}
