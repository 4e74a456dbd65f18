/*
 * Carries out the installer's three actions against the Windows certificate stores, key stores and
 * registry. InstallClient removes older root certificates. InstallServer removes outdated
 * certificates, then creates or rotates a root certificate and issues the server, token-signing
 * and a further internal leaf certificate from it. It prunes superseded copies of each and records
 * subject names in the registry. Uninstall removes every known certificate, its private keys and
 * the registry entries. Each store or registry call returns a result that passes through
 * LogResult, so failures are logged in one place, and all verification uses the one timestamp
 * taken at construction.
 */
using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Vms.Installer.Utility;

/// <summary>
/// One instance serves one command, because its verification time is fixed when it is built and
/// then shared by every step.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Commands
{
    /// <summary>
    /// The certificate purpose values used in log messages.
    /// </summary>
    private static class CertificatePurposes
    {
        /// <summary>
        /// These labels appear only in log text; the registry value names are passed separately
        /// alongside them.
        /// </summary>
        public const string Server = "server";
        public const string TokenSigning = "token-signing";
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Commands"/> class with the given services.
    /// </summary>
    public Commands(DelegateLogger logger, ICertificateService certificateService, ICryptoKeyService cryptoKeyService)
    {
        // Taken once, so every validity check in this run, root and leaves alike, is judged
        // against the same instant, and a certificate cannot pass one check and fail the next
        // merely because the clock moved.
        VerificationTime = DateTime.UtcNow;

        // Bundles the logger and both services so that every descriptor operation below receives
        // them through one argument.
        Context = new CertificateDescriptor.Context(logger, certificateService, cryptoKeyService);
    }

    private DateTime VerificationTime { get; }
    private CertificateDescriptor.Context Context { get; }

    /// <summary>
    /// Installs client certificates.
    /// </summary>
    public bool InstallClient()
    {
        // The result is discarded: any failure has already been logged by LogResult, and the
        // client install still reports success.
        _ = UninstallLegacyClientMachineCertificates();

        return true;
    }

    /// <summary>
    /// Installs server certificates.
    /// </summary>
    public bool InstallServer()
    {
        // Cleanup of certificates which we have not created in this or earlier versions.
        _ = UninstallLegacyServerMachineCertificates();
        // Failures in both cleanup steps are logged but do not stop installation; only the steps
        // below can make InstallServer return false.
        _ = UninstallInvalidServerMachineCertificates();

        // Install root certificate.
        if (InstallServerMachineRootCertificate(KnownCertificateDescriptors.VmsRoot) is not X509Certificate2 vmsRootCertificate)
        {
            // Without a root certificate none of the leaves can be signed, so the whole install
            // stops here.
            return false;
        }

        // Removes other certificates with the root's ID but a different thumbprint, leaving only
        // the one just returned; the result is ignored, so a leftover copy does not fail the
        // install.
        UninstallObsolete(KnownCertificateDescriptors.VmsRoot, vmsRootCertificate);

        // Install server certificate signed by root certificate.
        if (InstallServerMachineServerCertificate(vmsRootCertificate, KnownCertificateDescriptors.DefaultServerCertificate, includeExternalAddress: true) is not X509Certificate2 vmsLeafCertificate)
        {
            return false;
        }

        UninstallObsolete(KnownCertificateDescriptors.DefaultServerCertificate, vmsLeafCertificate);

        // Configure server certificate subject name in settings.
        if (ConfigureServerMachineServerCertificateSubjectNameInRegistry(
            CertificatePurposes.Server,
            "ServerCertificateSubjectName",
            KnownCertificateDescriptors.DefaultServerCertificate.CertificateInfo.Id.SubjectName,
            overwrite: false) is not true)
        {
            // Overwrite is false, so a subject name already set in the registry is kept; only a
            // registry read or write failure returns false here.
            return false;
        }

        // When the two descriptors compare equal, the server certificate doubles as the
        // token-signing one and no second certificate is issued, but the token-signing registry
        // value below is still set to that shared subject name.
        if (KnownCertificateDescriptors.DefaultTokenSigningCertificate != KnownCertificateDescriptors.DefaultServerCertificate)
        {
            // Install token signing certificate signed by root certificate.
            if (InstallServerMachineTokenSigningCertificate(vmsRootCertificate, KnownCertificateDescriptors.DefaultTokenSigningCertificate) is not X509Certificate2 vmsLeafSigningCertificate)
            {
                return false;
            }

            UninstallObsolete(KnownCertificateDescriptors.DefaultTokenSigningCertificate, vmsLeafSigningCertificate);
        }

        // Configure token signing certificate subject name in settings.
        if (ConfigureServerMachineServerCertificateSubjectNameInRegistry(
            CertificatePurposes.TokenSigning,
            "TokenSigningCertificateSubjectName",
            KnownCertificateDescriptors.DefaultTokenSigningCertificate.CertificateInfo.Id.SubjectName,
            overwrite: false) is not true)
        {
            return false;
        }

        // Install Akka certificate signed by root certificate.
        if (InstallServerMachineServerCertificate(vmsRootCertificate, KnownCertificateDescriptors.DefaultAkkaCertificate, includeExternalAddress: false) is not X509Certificate2 vmsLeafAkkaCertificate)
        {
            // Unlike the default server certificate, this leaf is issued with
            // includeExternalAddress false, so the registry's external address never enters its
            // subject alternative names.
            return false;
        }

        UninstallObsolete(KnownCertificateDescriptors.DefaultAkkaCertificate, vmsLeafAkkaCertificate);

        // Reached only when the root, every leaf and both registry values succeeded; results of
        // the obsolete-copy cleanups do not affect it.
        return true;
    }

    /// <summary>
    /// Uninstalls certificates.
    /// </summary>
    public bool Uninstall()
    {
        Context.Logger.LogInfo("*** Uninstalling all certificates, associated keys, and registry entries ***");

        // All steps sit in an array initializer, so every one runs in order even after an earlier
        // one fails, and All then reports true only if each succeeded. Each certificate is removed
        // before its key, and the caller picks CNG or CSP deletion per descriptor.
        return new[]
            {
                UninstallCertificate(KnownCertificateDescriptors.VmsRoot),
                DeleteCngKey(KnownCertificateDescriptors.VmsRoot),
                UninstallCertificate(KnownCertificateDescriptors.VmsLeaf),
                DeleteCngKey(KnownCertificateDescriptors.VmsLeaf),
                UninstallCertificate(KnownCertificateDescriptors.VmsInt),
                DeleteCngKey(KnownCertificateDescriptors.VmsInt),
                UninstallCertificate(KnownCertificateDescriptors.VmsClient),
                UninstallCertificate(KnownCertificateDescriptors.IxdalinVms),
                DeleteCngKey(KnownCertificateDescriptors.IxdalinVms),
                UninstallCertificate(KnownCertificateDescriptors.BvmsRoot),
                UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy),
                UninstallCertificate(KnownCertificateDescriptors.IxdalinVmsLegacy),
                DeleteCspKey(KnownCertificateDescriptors.IxdalinVmsLegacy),
                UninstallCertificate(KnownCertificateDescriptors.BvmsAuth),
                DeleteCngKey(KnownCertificateDescriptors.BvmsAuth),
                UninstallCertificate(KnownCertificateDescriptors.BvmsAuthLegacy),
                DeleteCspKey(KnownCertificateDescriptors.BvmsAuthLegacy),
                UninstallCertificate(KnownCertificateDescriptors.BvmsLprServer),
                RemoveDefaultServerCertificateSubjectNameFromRegistry(CertificatePurposes.Server, "ServerCertificateSubjectName"),
                RemoveServerMachineServerCertificateExternalAddressFromRegistry(),
                RemoveDefaultServerCertificateSubjectNameFromRegistry(CertificatePurposes.TokenSigning, "TokenSigningCertificateSubjectName")
            }
            .All(success => success);
    }

    /// <summary>
    /// Uninstalls legacy certificates.
    /// </summary>
    private bool UninstallLegacyClientMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling legacy client machine certificates ***");

        // Both removals run before All inspects them, so the second is attempted even if the first
        // fails.
        return new[]
            {
                UninstallCertificate(KnownCertificateDescriptors.BvmsRoot),
                UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy)
            }
            .All(success => success);
    }

    /// <summary>
    /// Uninstalls invalid machine certificates.
    /// </summary>
    private bool UninstallInvalidServerMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling invalid server machine certificates ***");

        // Only certificates of this descriptor that fail validation at VerificationTime are
        // removed; valid ones stay installed.
        return new[]
            {
                UninstallInvalid(KnownCertificateDescriptors.BvmsLprServer)
            }
            .All(success => success);
    }

    /// <summary>
    /// Uninstalls legacy machine certificates.
    /// </summary>
    private bool UninstallLegacyServerMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling legacy server machine certificates ***");

        // Each former server certificate is followed by deletion of its private key, and as
        // elsewhere every entry runs before the results are combined.
        return new[]
            {
                // Uninstall all former VMS root certificates.
                UninstallCertificate(KnownCertificateDescriptors.BvmsRoot),
                UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy),

                // Uninstall all former server certificates (keys, too).
                UninstallCertificate(KnownCertificateDescriptors.IxdalinVmsLegacy),
                DeleteCspKey(KnownCertificateDescriptors.IxdalinVmsLegacy),
                UninstallCertificate(KnownCertificateDescriptors.BvmsAuth),
                DeleteCngKey(KnownCertificateDescriptors.BvmsAuth),
                UninstallCertificate(KnownCertificateDescriptors.BvmsAuthLegacy),
                DeleteCspKey(KnownCertificateDescriptors.BvmsAuthLegacy)
            }
            .All(success => success);
    }

    #region Certificate Settings
    /// <summary>
    /// Removes default server certificate subject name from Windows Registry.
    /// </summary>
    private bool RemoveDefaultServerCertificateSubjectNameFromRegistry(string certificatePurpose, string subjectNameRegistryValueName)
    {
        Context.Logger.LogInfo($"Removing Windows Registry key entry for {certificatePurpose} certificate subject name (key: 'Computer\\HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixdalin Sicherheitssysteme GmbH\\Ixdalin Video Management System', entry: '{subjectNameRegistryValueName}').");

        // The server and token-signing purposes share this method and differ only in the registry
        // value name and the log label.
        return LogResult(CertificateHelper.RemoveCertificateSubjectNameFromRegistry(subjectNameRegistryValueName));
    }

    /// <summary>
    /// Removes server machine server certificate external address from Windows Registry.
    /// </summary>
    private bool RemoveServerMachineServerCertificateExternalAddressFromRegistry()
    {
        Context.Logger.LogInfo("Removing Windows Registry key entry for server machine server certificate external address (key: 'Computer\\HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixdalin Sicherheitssysteme GmbH\\Ixdalin Video Management System', entry: 'ServerCertificateExternalAddress').");

        return LogResult(CertificateHelper.RemoveServerCertificateExternalAddressFromRegistry());
    }

    /// <summary>
    /// Configures server machine server certificate subject name in Windows Registry.
    /// </summary>
    private bool ConfigureServerMachineServerCertificateSubjectNameInRegistry(string certificatePurpose, string subjectNameRegistryValueName, X500DistinguishedName subjectName, bool overwrite)
    {
        Context.Logger.LogInfo($"Configuring {certificatePurpose} certificate subject name in Windows Registry (key: 'Computer\\HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixdalin Sicherheitssysteme GmbH\\Ixdalin Video Management System', entry: '{subjectNameRegistryValueName}').");

        // Normalizes the default name before it is compared or stored, so the comparison and any
        // value written use the same form.
        subjectName = subjectName.WithNormalizedName();

        // A failed read returns false without writing, so a value that could not be read is never
        // overwritten.
        if (LogResult(CertificateHelper.GetCertificateSubjectNameFromRegistry(subjectNameRegistryValueName)) is not { IsOk: true } result)
        {
            return false;
        }

        // A successful read with no value means nothing is configured yet; only this case, or a
        // differing value with overwrite set, writes to the registry.
        if (result.Value is not { } currentSubjectName)
        {
            Context.Logger.LogInfo($"No {certificatePurpose} certificate subject name is configured in Windows Registry; configuring default '{subjectName.Name}'.");

            return LogResult(CertificateHelper.SetCertificateSubjectNameInRegistry(subjectNameRegistryValueName, subjectName));
        }

        // A comparison result of 0 means the names match, so rewriting would change nothing.
        if (CertificateHelper.CompareDistinguishedName(currentSubjectName, subjectName) == 0)
        {
            Context.Logger.LogInfo($"Default {certificatePurpose} certificate subject name '{subjectName.Name}' is already configured in Windows Registry; no action taken.");

            return true;
        }
        else if (overwrite)
        {
            Context.Logger.LogInfo($"Configuring {certificatePurpose} certificate subject name '{subjectName.Name}' in Windows Registry (old value: '{currentSubjectName.Name}').");

            return LogResult(CertificateHelper.SetCertificateSubjectNameInRegistry(subjectNameRegistryValueName, subjectName));
        }
        else
        {
            // With overwrite false, a differing registry value is kept as a custom setting, and
            // the call still counts as success.
            Context.Logger.LogInfo($"Custom {certificatePurpose} certificate subject name '{currentSubjectName.Name}' is configured in Windows Registry; no action taken.");

            return true;
        }
    }
    #endregion

    #region Certificates
    /// <summary>
    /// Installs server machine root certificate.
    /// </summary>
    private X509Certificate2? InstallServerMachineRootCertificate(RootCertificateDescriptor certificateDescriptor)
    {
        Context.Logger.LogInfo($"*** Installing server machine root certificate '{certificateDescriptor.CertificateInfo.Id}' ***");

        var verificationOptions = new CertificateVerificationOptions
        {
            VerificationTime = VerificationTime
        };

        // A failed result is logged by LogResult; callers treat a null return as failure.
        return LogResult(certificateDescriptor.CreateOrRotateCertificate(Context, verificationOptions)).OrElseDefaultRef();
    }

    /// <summary>
    /// Installs server machine server certificate signed by the given <paramref name="rootCertificate"/>.
    /// </summary>
    private X509Certificate2? InstallServerMachineServerCertificate(X509Certificate2 rootCertificate, ServerCertificateDescriptor serverCertificateDescriptor, bool includeExternalAddress)
    {
        Context.Logger.LogInfo($"*** Installing server machine server certificate '{serverCertificateDescriptor.CertificateInfo.Id}' ***");

        // Stays empty unless the descriptor has subject alternative names and the caller asked for
        // the external address; a missing registry value also leaves it empty.
        var externalAddresses = Array.Empty<string>();

        if (serverCertificateDescriptor.HasSubjectAlternativeNames is true && includeExternalAddress)
        {
            Context.Logger.LogInfo("Checking Windows Registry entry for external address to be included within the certificate's Subject Alternative Names (key: 'Computer\\HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixdalin Sicherheitssysteme GmbH\\Ixdalin Video Management System', entry: 'ServerCertificateExternalAddress').");

            if (GetExternalAddress() is { } externalAddress)
            {
                Context.Logger.LogInfo($"External address '{externalAddress}' will be included within the certificate's Subject Alternative Names.");

                externalAddresses = [externalAddress];
            }
        }

        // SAN verification is turned on whenever the descriptor has SANs, even when no external
        // address was added, and the expected address list is the same one passed to the issuing
        // call.
        var verificationOptions = new CertificateVerificationOptions
        {
            VerificationTime = VerificationTime,
            VerifySubjectAlternativeNames = serverCertificateDescriptor.HasSubjectAlternativeNames is true,
            ContainsSubjectAlternativeNames = externalAddresses
        };

        // Issued under the root descriptor's identity with the root certificate passed in, so the
        // leaf is signed by the root installed just before.
        var result = LogResult(serverCertificateDescriptor.CreateOrRotateCertificate(Context, KnownCertificateDescriptors.VmsRoot, rootCertificate, externalAddresses, verificationOptions)).OrElseDefaultRef();

        if (result is not null)
        {
            // Only a successful issue triggers pruning; on failure the existing certificates are
            // left in place.
            UninstallObsolete(serverCertificateDescriptor, result);
        }

        return result;
    }

    /// <summary>
    /// Uninstalls invalid certificates based on the given <paramref name="certificateDescriptor"/>.
    /// </summary>
    private bool UninstallInvalid(CertificateDescriptor certificateDescriptor)
    {
        Context.Logger.LogInfo($"Uninstalling invalid certificates matching '{certificateDescriptor.CertificateInfo.Id}'");

        var verificationOptions = new CertificateVerificationOptions
        {
            VerificationTime = VerificationTime
        };

        // Negating the validity predicate turns the shared uninstall routine into one that removes
        // only certificates failing verification at VerificationTime.
        return LogResult(certificateDescriptor.UninstallCertificates(Context, CertificatePredicates.Not(CertificatePredicates.IsValid(verificationOptions))));
    }

    /// <summary>
    /// Installs server machine token signing certificate signed by the given <paramref name="rootCertificate"/>.
    /// </summary>
    private X509Certificate2? InstallServerMachineTokenSigningCertificate(X509Certificate2 rootCertificate, ServerCertificateDescriptor serverCertificateDescriptor)
    {
        Context.Logger.LogInfo($"*** Installing server machine token-signing certificate '{serverCertificateDescriptor.CertificateInfo.Id}' ***");

        var verificationOptions = new CertificateVerificationOptions
        {
            VerificationTime = VerificationTime
        };

        // Token-signing certificates get no external addresses and no SAN verification, only the
        // shared verification time.
        return LogResult(serverCertificateDescriptor.CreateOrRotateCertificate(Context, KnownCertificateDescriptors.VmsRoot, rootCertificate, Array.Empty<string>(), verificationOptions)).OrElseDefaultRef();
    }

    /// <summary>
    /// Uninstalls obsolete certificates based on the given <paramref name="certificateDescriptor"/>.
    /// </summary>
    private bool UninstallObsolete(CertificateDescriptor certificateDescriptor, X509Certificate2 certificateToKeep)
    {
        // Selects certificates with the descriptor's ID whose thumbprint differs from the kept
        // one. For example, three installed copies with the same ID are reduced to just the kept
        // copy, and a certificate with another ID is never selected.
        static Func<X509Certificate2, bool> IsObsolete(CertificateId certificateId, X509Certificate2 certificateToKeep)
        {
            return CertificatePredicates.And(
                CertificatePredicates.MatchesCertificateId(certificateId),
                CertificatePredicates.Not(CertificatePredicates.HasThumbprint(certificateToKeep.Thumbprint)));
        }

        Context.Logger.LogInfo($"Uninstalling obsolete certificates matching '{certificateDescriptor.CertificateInfo.Id}' (keeping '{CertificateHelper.ToLogString(certificateToKeep)}')");

        return LogResult(certificateDescriptor.UninstallCertificates(Context, IsObsolete(certificateDescriptor.CertificateInfo.Id, certificateToKeep)));
    }

    /// <summary>
    /// Uninstalls certificates based on the given <paramref name="certificateDescriptor"/>.
    /// </summary>
    private bool UninstallCertificate(CertificateDescriptor certificateDescriptor)
    {
        // A null filter adds no extra condition, unlike UninstallObsolete and UninstallInvalid,
        // which narrow the removal with a predicate.
        return LogResult(certificateDescriptor.UninstallCertificates(Context, filter: null));
    }

    /// <summary>
    /// Deletes CNG key.
    /// </summary>
    private bool DeleteCngKey(CertificateDescriptor certificateDescriptor)
    {
        return LogResult(certificateDescriptor.DeleteCngKey(Context));
    }

    /// <summary>
    /// Deletes CSP key.
    /// </summary>
    private bool DeleteCspKey(CertificateDescriptor certificateDescriptor)
    {
        return LogResult(certificateDescriptor.DeleteCspKey(Context));
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Logs the given <paramref name="result"/> and returns it.
    /// </summary>
    private Result<TValue, CertificateServiceException> LogResult<TValue>(Result<TValue, CertificateServiceException> result)
    {
        // Only failures are logged, as errors; the same result is returned unchanged so calls can
        // be wrapped inline.
        result.OnFailure(Context.Logger.LogError);

        return result;
    }

    /// <summary>
    /// Gets external address saved in Windows Registry. Returns <c>null</c> if not available.
    /// </summary>
    private string? GetExternalAddress()
    {
        // Callers treat a null return as no external address, in which case the certificate is
        // issued without one.
        return LogResult(CertificateHelper.GetServerCertificateExternalAddressFromRegistry()).OrElseDefaultRef();
    }
    #endregion
}
