using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Identifies the certificates of a descriptor by their subject distinguished name.
/// </summary>
public sealed class CertificateId(X500DistinguishedName subjectName)
{
    public X500DistinguishedName SubjectName { get; } = subjectName;

    public override string ToString() => SubjectName.Name;
}
