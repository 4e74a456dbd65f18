using System;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// The certificate settings in the Windows Registry, and helpers for names and log messages.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CertificateHelper
{
    private const string RegistryKeyPath = @"SOFTWARE\Ixdalin Sicherheitssysteme GmbH\Ixdalin Video Management System";
    private const string ServerCertificateExternalAddressValueName = "ServerCertificateExternalAddress";

    /// <summary>
    /// Reads a certificate subject name; <c>null</c> if the key or value is not there.
    /// </summary>
    public static Result<X500DistinguishedName?, CertificateServiceException> GetCertificateSubjectNameFromRegistry(string valueName)
    {
        return Try($"read registry value '{valueName}'", () =>
            GetRegistryValue(valueName) is { } subjectName ? new X500DistinguishedName(subjectName) : null);
    }

    public static Result<bool, CertificateServiceException> SetCertificateSubjectNameInRegistry(string valueName, X500DistinguishedName subjectName)
    {
        return Try($"write registry value '{valueName}'", () =>
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            key.SetValue(valueName, subjectName.Name);

            return true;
        });
    }

    public static Result<bool, CertificateServiceException> RemoveCertificateSubjectNameFromRegistry(string valueName)
    {
        return RemoveRegistryValue(valueName);
    }

    /// <summary>
    /// Reads the server's external host name or IP address; <c>null</c> if the key or value is not there.
    /// </summary>
    public static Result<string?, CertificateServiceException> GetServerCertificateExternalAddressFromRegistry()
    {
        return Try($"read registry value '{ServerCertificateExternalAddressValueName}'", () => GetRegistryValue(ServerCertificateExternalAddressValueName));
    }

    public static Result<bool, CertificateServiceException> RemoveServerCertificateExternalAddressFromRegistry()
    {
        return RemoveRegistryValue(ServerCertificateExternalAddressValueName);
    }

    /// <summary>
    /// Compares two distinguished names in their normalized form, ignoring case; 0 means equal.
    /// </summary>
    public static int CompareDistinguishedName(X500DistinguishedName x, X500DistinguishedName y)
    {
        return string.Compare(x.WithNormalizedName().Name, y.WithNormalizedName().Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decodes the name and encodes it again, so separators, attribute names and string types come
    /// out the same whichever way the name was written (<see cref="X500DistinguishedName.Name"/>
    /// keeps the text it was made from).
    /// </summary>
    public static X500DistinguishedName WithNormalizedName(this X500DistinguishedName distinguishedName)
    {
        return new X500DistinguishedName(distinguishedName.Decode(X500DistinguishedNameFlags.Reversed));
    }

    public static string ToLogString(X509Certificate2 certificate)
    {
        return $"{certificate.Subject}, thumbprint {certificate.Thumbprint}, valid {certificate.NotBefore:yyyy-MM-dd HH:mm} to {certificate.NotAfter:yyyy-MM-dd HH:mm}";
    }

    /// <summary>
    /// Runs <paramref name="func"/>, turning an exception into a failed result.
    /// </summary>
    internal static Result<T, CertificateServiceException> Try<T>(string action, Func<T> func)
    {
        try
        {
            return Result<T, CertificateServiceException>.Ok(func());
        }
        catch (Exception exception)
        {
            return new CertificateServiceException($"Failed to {action}.", exception);
        }
    }

    private static string? GetRegistryValue(string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: false);

        return key?.GetValue(valueName) is string { Length: > 0 } value ? value : null;
    }

    private static Result<bool, CertificateServiceException> RemoveRegistryValue(string valueName)
    {
        return Try($"remove registry value '{valueName}'", () =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            key?.DeleteValue(valueName, throwOnMissingValue: false);

            return true;
        });
    }
}
