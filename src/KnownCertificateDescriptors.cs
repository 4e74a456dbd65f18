/*
 * Declares, as static fields, the descriptors used to create, find and remove certificates and
 * their keys. Info fills the shared name pattern with a common name and fixes the location to the
 * local machine. Server adds the shared key length, hash and usages, plus a CNG key named like the
 * certificate. Descriptors without a key name give DeleteCngKey and DeleteCspKey nothing to
 * delete, so those calls return false.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Security.Certificates;

namespace Ixdalin.Vms.Installer.Utility;

/// <summary>
/// The certificates this and earlier versions installed, with their stores and keys.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class KnownCertificateDescriptors
{
    /// <summary>
    /// My comes first, so a created root keeps its private key there, and Root receives only the
    /// public certificate.
    /// </summary>
    public static readonly RootCertificateDescriptor VmsRoot = new(
        Info("VmsRoot", [StoreName.My, StoreName.Root], cngKeyName: "VmsRoot"),
        Defines.ServerCertificate.KeyLength,
        Defines.ServerCertificate.HashAlgorithm);

    public static readonly ServerCertificateDescriptor VmsLeaf = Server("VmsLeaf", hasSubjectAlternativeNames: true);

    public static readonly ServerCertificateDescriptor VmsInt = Server("VmsInt", hasSubjectAlternativeNames: false);

    public static readonly CertificateDescriptor VmsClient = new(Info("VmsClient", [StoreName.My]));

    public static readonly CertificateDescriptor IxdalinVms = new(Info("IxdalinVms", [StoreName.My], cngKeyName: "IxdalinVms"));

    public static readonly CertificateDescriptor BvmsRoot = new(
        Info(Defines.RootCaCertificate.CommonName, [Defines.RootCaCertificate.DefaultStoreName, Defines.RootCaCertificate.LegacyStoreName]));

    public static readonly CertificateDescriptor BvmsRootLegacy = new(
        Info(Defines.RootCaCertificate.LegacyName, [Defines.RootCaCertificate.DefaultStoreName, Defines.RootCaCertificate.LegacyStoreName]));

    public static readonly CertificateDescriptor IxdalinVmsLegacy = new(
        Info(Defines.ServerCertificate.CommonName, [Defines.ServerCertificate.DefaultStoreName], cspKeyContainerName: Defines.ServerCertificate.KeyContainerName));

    public static readonly CertificateDescriptor BvmsAuth = new(Info("BvmsAuth", [StoreName.My], cngKeyName: "BvmsAuth"));

    /// <summary>
    /// Has the same subject and store as BvmsAuth, so uninstalling either one removes the same
    /// certificates. The two differ only in the kind of key that gets deleted.
    /// </summary>
    public static readonly CertificateDescriptor BvmsAuthLegacy = new(Info("BvmsAuth", [StoreName.My], cspKeyContainerName: "BvmsAuthKeys"));

    public static readonly CertificateDescriptor BvmsLprServer = new(Info("BvmsLprServer", [StoreName.My]));

    /// <summary>
    /// Serves as server and as token-signing certificate.
    /// </summary>
    public static readonly ServerCertificateDescriptor DefaultServerCertificate = VmsLeaf;

    /// <summary>
    /// Static fields initialize in textual order, so these aliases must stay below VmsLeaf and
    /// VmsInt, or they would be null. The server and token-signing aliases share one instance.
    /// </summary>
    public static readonly ServerCertificateDescriptor DefaultTokenSigningCertificate = VmsLeaf;

    public static readonly ServerCertificateDescriptor DefaultAkkaCertificate = VmsInt;

    private static ServerCertificateDescriptor Server(string commonName, bool hasSubjectAlternativeNames)
    {
        return new ServerCertificateDescriptor(
            Info(commonName, [StoreName.My], cngKeyName: commonName),
            Defines.ServerCertificate.KeyLength,
            Defines.ServerCertificate.HashAlgorithm,
            Defines.ServerCertificate.KeyUsageFlags,
            Defines.ServerCertificate.Oids,
            hasSubjectAlternativeNames);
    }

    private static CertificateInfo Info(string commonName, StoreName[] storeNames, string? cngKeyName = null, string? cspKeyContainerName = null)
    {
        // InvariantCulture keeps the formatted name independent of the machine's culture.
        var subjectName = new X500DistinguishedName(string.Format(CultureInfo.InvariantCulture, Defines.DistinguishedNamePattern, commonName));

        return new CertificateInfo(new CertificateId(subjectName), StoreLocation.LocalMachine, storeNames, cngKeyName, cspKeyContainerName);
    }
}
