using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Where the certificates of a descriptor live: the first of <see cref="StoreNames"/> holds a
/// created certificate with its private key, the others hold it without. A key name is null when
/// the certificates have no key of that kind.
/// </summary>
public sealed class CertificateInfo(
    CertificateId id,
    StoreLocation storeLocation,
    StoreName[] storeNames,
    string? cngKeyName = null,
    string? cspKeyContainerName = null)
{
    public CertificateId Id { get; } = id;

    public StoreLocation StoreLocation { get; } = storeLocation;

    public StoreName[] StoreNames { get; } = storeNames;

    public string? CngKeyName { get; } = cngKeyName;

    public string? CspKeyContainerName { get; } = cspKeyContainerName;
}
