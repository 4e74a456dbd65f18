using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using static Ixdalin.Vms.Installer.Utility.Tests.WindowsHostFolder;

namespace Ixdalin.Vms.Installer.Utility.Tests;

/// <summary>
/// The rules the actions rest on, on certificates made in memory.
/// </summary>
public sealed class CertificateRulesTests
{
    /// <summary>
    /// Read once, so every check in the class measures against the same instant that the
    /// certificates' validity windows were built from.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    [Fact]
    public void IsValidChecksTheTimeWindowAndRequiredSubjectAlternativeNames()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(DistinguishedName("VmsLeaf"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("vms.example.test");
        names.AddIpAddress(IPAddress.Parse("192.0.2.10"));
        request.CertificateExtensions.Add(names.Build());
        // Valid from one day before Now to one year after it, so Now minus two days falls before
        // the window and Now plus two years falls after it.
        var certificate = request.CreateSelfSigned(Now.AddDays(-1), Now.AddYears(1));

        Assert.True(IsValid(certificate, Now));
        Assert.False(IsValid(certificate, Now.AddDays(-2)));
        Assert.False(IsValid(certificate, Now.AddYears(2)));
        // The DNS name matches despite its upper-case letters, and both required names must be
        // present in the extension.
        Assert.True(IsValid(certificate, Now, "VMS.example.test", "192.0.2.10"));
        // A single required address that is missing from the extension is enough to fail.
        Assert.False(IsValid(certificate, Now, "192.0.2.11"));
        // CreateCertificate adds no subject alternative name extension, so any required name
        // fails.
        Assert.False(IsValid(CreateCertificate("VmsLeaf"), Now, "vms.example.test"));

        // Names required but not to be verified, as for the token-signing certificate.
        Assert.True(CertificatePredicates.IsValid(new() { VerificationTime = Now, ContainsSubjectAlternativeNames = ["other.example.test"] })(certificate));
    }

    [Fact]
    public void ServerCertificateChainsOnlyToItsOwnRoot()
    {
        // Both roots have the same subject, so only the issuing key can tell them apart; the false
        // result for otherRoot shows that chaining is not decided by the issuer name alone.
        var root = CreateCertificate("VmsRoot");
        var otherRoot = CreateCertificate("VmsRoot");
        var leaf = CreateCertificate("VmsLeaf", Now.AddDays(-1), Now.AddMonths(6), root);

        Assert.True(CertificatePredicates.ChainsTo(root, Now)(leaf));
        Assert.False(CertificatePredicates.ChainsTo(otherRoot, Now)(leaf));
    }

    [Fact]
    public void CertificatesMatchByDistinguishedNameWhateverItsSpelling()
    {
        var certificate = CreateCertificate("VmsLeaf");
        // Lower-case attribute types and an upper-case common name still compare as equal to the
        // certificate's subject.
        var spelledOtherwise = new X500DistinguishedName("cn=VMSLEAF, dc=Ixdalin, dc=DE, ou=Security Systems");

        Assert.Equal(0, CertificateHelper.CompareDistinguishedName(certificate.SubjectName, spelledOtherwise));
        Assert.True(CertificatePredicates.MatchesCertificateId(KnownCertificateDescriptors.VmsLeaf.CertificateInfo.Id)(certificate));
        Assert.False(CertificatePredicates.MatchesCertificateId(KnownCertificateDescriptors.VmsInt.CertificateInfo.Id)(certificate));
        // Leaving out the OU component makes the names differ, so the comparison is not a loose or
        // prefix match.
        Assert.NotEqual(0, CertificateHelper.CompareDistinguishedName(
            new X500DistinguishedName(DistinguishedName("VmsLeaf")),
            new X500DistinguishedName("CN=VmsLeaf,DC=Ixdalin,DC=DE")));
    }

    [Fact]
    public void LoggerDropsMessagesBelowItsLevel()
    {
        var messages = new List<string>();
        // Each sink records its level label, the message and the exception's message; a null
        // exception leaves a trailing space.
        Action<Exception?, string> Sink(string level) => (exception, message) => messages.Add($"{level} {message} {exception?.Message}");
        var logger = new DelegateLogger(LogLevel.Info, Sink("DEBUG"), Sink("INFO"), Sink("WARN"), Sink("ERROR"));

        logger.LogDebug("dropped");
        logger.LogInfo("kept");
        logger.LogError(new CertificateServiceException("Failed to act.", new InvalidOperationException("cause")));

        // The debug line is missing because it is below Info. The error line shows the outer
        // exception's message as the text and the inner exception's message as the exception part.
        Assert.Equal(["INFO kept ", "ERROR Failed to act. cause"], messages);
    }

    [Fact]
    public void FailedResultIsFalseAndHasNoValue()
    {
        // The exception converts implicitly into a failed result.
        Result<X509Certificate2, CertificateServiceException> failed = new CertificateServiceException("Failed to act.");
        var errors = new List<CertificateServiceException>();

        Assert.False(failed);
        Assert.Null(failed.OrElseDefaultRef());
        failed.OnFailure(errors.Add);
        Assert.Single(errors);
        Assert.Throws<InvalidOperationException>(() => failed.Value);
    }

    /// <summary>
    /// Name checking is switched on only when names are passed, so calls without names test the
    /// time window alone.
    /// </summary>
    private static bool IsValid(X509Certificate2 certificate, DateTime verificationTime, params string[] requiredNames) =>
        CertificatePredicates.IsValid(new()
        {
            VerificationTime = verificationTime,
            VerifySubjectAlternativeNames = requiredNames.Length > 0,
            ContainsSubjectAlternativeNames = requiredNames
        })(certificate);
}
