using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// A self-signed certification authority that signs the server certificates.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RootCertificateDescriptor(CertificateInfo certificateInfo, int keyLength, HashAlgorithmName hashAlgorithm)
    : CertificateDescriptor(certificateInfo)
{
    private const int ValidityInYears = 20;

    /// <summary>
    /// Keeps the newest stored root that is valid and has its private key, or creates a new one.
    /// </summary>
    public Result<X509Certificate2, CertificateServiceException> CreateOrRotateCertificate(Context context, CertificateVerificationOptions options)
    {
        return CreateOrRotateCertificate(context, keyLength, CertificatePredicates.IsValid(options), key =>
        {
            var request = CreateRequest(key, hashAlgorithm);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));

            var notBefore = GetNotBefore(options);

            return request.CreateSelfSigned(notBefore, notBefore.AddYears(ValidityInYears));
        });
    }
}
