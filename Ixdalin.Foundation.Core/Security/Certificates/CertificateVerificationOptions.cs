using System;
using System.Collections.Generic;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// What a stored certificate must meet to be kept.
/// </summary>
public sealed class CertificateVerificationOptions
{
    /// <summary>
    /// The instant at which the certificate must be valid.
    /// </summary>
    public DateTime VerificationTime { get; init; }

    /// <summary>
    /// Whether the certificate must carry every name of <see cref="ContainsSubjectAlternativeNames"/>.
    /// </summary>
    public bool VerifySubjectAlternativeNames { get; init; }

    /// <summary>
    /// Host names or IP addresses.
    /// </summary>
    public IReadOnlyCollection<string> ContainsSubjectAlternativeNames { get; init; } = [];
}
