/*
 * Keeps or creates a server certificate issued by a given root, building on the shared
 * CreateOrRotateCertificate of CertificateDescriptor. A new certificate carries the key usages,
 * the optional alternative names and an authority key identifier, and is signed with the issuer's
 * key.
 */
using System;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// A certificate for server authentication, signed by a root certificate.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServerCertificateDescriptor(
    CertificateInfo certificateInfo,
    int keyLength,
    HashAlgorithmName hashAlgorithm,
    X509KeyUsageFlags keyUsages,
    OidCollection enhancedKeyUsages,
    bool hasSubjectAlternativeNames)
    : CertificateDescriptor(certificateInfo)
{
    private const int ValidityInYears = 5;

    /// <summary>
    /// Whether the certificate names the host and the external addresses it is reached by.
    /// </summary>
    public bool HasSubjectAlternativeNames { get; } = hasSubjectAlternativeNames;

    /// <summary>
    /// Keeps the newest stored certificate that is valid, has its private key and chains to
    /// <paramref name="issuerCertificate"/>, or creates a new one signed by it.
    /// </summary>
    public Result<X509Certificate2, CertificateServiceException> CreateOrRotateCertificate(
        Context context,
        RootCertificateDescriptor issuer,
        X509Certificate2 issuerCertificate,
        string[] externalAddresses,
        CertificateVerificationOptions options)
    {
        context.Logger.LogDebug($"Certificates matching '{CertificateInfo.Id}' must chain to '{issuer.CertificateInfo.Id}' ({issuerCertificate.Thumbprint}).");

        // IsValid comes first, so the costlier chain build runs only for certificates that are
        // already in date and carry their names.
        var isUsable = CertificatePredicates.And(
            CertificatePredicates.IsValid(options),
            CertificatePredicates.ChainsTo(issuerCertificate, options.VerificationTime));

        return CreateOrRotateCertificate(context, keyLength, isUsable, key =>
        {
            var request = CreateRequest(key, hashAlgorithm);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(keyUsages, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(enhancedKeyUsages, true));
            // Links the new certificate to the issuer through the issuer's subject key identifier
            // alone.
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuerCertificate, true, false));

            if (HasSubjectAlternativeNames)
            {
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(Dns.GetHostName());

                foreach (var externalAddress in externalAddresses)
                {
                    if (IPAddress.TryParse(externalAddress, out var address))
                    {
                        names.AddIpAddress(address);
                    }
                    else
                    {
                        names.AddDnsName(externalAddress);
                    }
                }

                request.CertificateExtensions.Add(names.Build());
            }

            var notBefore = GetNotBefore(options);
            // A certificate may not outlive its issuer. With a root that expires three years after
            // notBefore, the end date becomes the root's end date, not notBefore plus five years.
            var notAfter = notBefore.AddYears(ValidityInYears);

            // A certificate never outlives its issuer.
            if (notAfter > issuerCertificate.NotAfter)
            {
                notAfter = issuerCertificate.NotAfter;
            }

            var serialNumber = RandomNumberGenerator.GetBytes(16);
            // Clearing the top bit keeps the 16-byte serial number positive as a DER integer: for
            // example, a first byte of 0xC3 becomes 0x43.
            serialNumber[0] &= 0x7F;

            // Signing with the issuer certificate needs the issuer's private key. Without it this
            // throws, and the base method turns the exception into a failed result.
            using var certificate = request.Create(issuerCertificate, notBefore, notAfter, serialNumber);

            // The signed certificate has no key of its own. The copy joins it to the new CNG key,
            // so the base method can add it to the first store with that key.
            return certificate.CopyWithPrivateKey(key);
        });
    }
}
