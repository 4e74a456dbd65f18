/*
 * Builds certificate predicates as closures, used to search stores and to decide whether a stored
 * certificate is kept. Not and And combine other predicates. And stops at the first false, so the
 * cheaper check should come first. IsValid, MatchesCertificateId and HasThumbprint only read
 * fields of the certificate, while ChainsTo builds a new X509 chain on every call.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Conditions on certificates, for finding and filtering them.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CertificatePredicates
{
    public static Func<X509Certificate2, bool> Not(Func<X509Certificate2, bool> predicate)
    {
        return certificate => !predicate(certificate);
    }

    public static Func<X509Certificate2, bool> And(Func<X509Certificate2, bool> first, Func<X509Certificate2, bool> second)
    {
        return certificate => first(certificate) && second(certificate);
    }

    /// <summary>
    /// Valid at the verification time and, where asked for, carrying every required Subject
    /// Alternative Name.
    /// </summary>
    public static Func<X509Certificate2, bool> IsValid(CertificateVerificationOptions options)
    {
        // The verification time is converted once, outside the closure, and each certificate's
        // bounds are compared in UTC as well, so differing DateTime kinds do not skew the test. If
        // VerifySubjectAlternativeNames is false, or the name list is empty, only the time range
        // counts.
        var verificationTime = options.VerificationTime.ToUniversalTime();

        return certificate =>
            certificate.NotBefore.ToUniversalTime() <= verificationTime
            && verificationTime <= certificate.NotAfter.ToUniversalTime()
            && (!options.VerifySubjectAlternativeNames
                || options.ContainsSubjectAlternativeNames.All(name => HasSubjectAlternativeName(certificate, name)));
    }

    public static Func<X509Certificate2, bool> MatchesCertificateId(CertificateId certificateId)
    {
        return certificate => CertificateHelper.CompareDistinguishedName(certificate.SubjectName, certificateId.SubjectName) == 0;
    }

    public static Func<X509Certificate2, bool> HasThumbprint(string thumbprint)
    {
        // Thumbprints are hex strings, so case is ignored and a lower-case thumbprint still
        // matches.
        return certificate => string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a chain from the certificate to <paramref name="rootCertificate"/>, trusting that root alone.
    /// </summary>
    internal static Func<X509Certificate2, bool> ChainsTo(X509Certificate2 rootCertificate, DateTime verificationTime)
    {
        return certificate =>
        {
            using var chain = new X509Chain();
            // Only the given root anchors the chain, revocation is not checked, and every element
            // is judged at the passed time. A certificate passes only if it and its issuer were
            // both valid at that time.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(rootCertificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = verificationTime;

            return chain.Build(certificate);
        };
    }

    private static bool HasSubjectAlternativeName(X509Certificate2 certificate, string name)
    {
        // Only the first Subject Alternative Name extension is read. A certificate without one
        // fails every required name.
        if (certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault() is not { } extension)
        {
            return false;
        }

        return IPAddress.TryParse(name, out var address)
            ? extension.EnumerateIPAddresses().Contains(address)
            : extension.EnumerateDnsNames().Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}
