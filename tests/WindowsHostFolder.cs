using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Vms.Installer.Utility.Tests;

/// <summary>
/// A fresh folder for the Windows host stand-in, named by WINDOWS_HOST_DIR while the test runs.
/// </summary>
internal sealed class WindowsHostFolder : IDisposable
{
    private const string RegistryKeyPath = "registry/HKEY_LOCAL_MACHINE/SOFTWARE/Ixdalin Sicherheitssysteme GmbH/Ixdalin Video Management System";

    /// <summary>
    /// The log lies outside Root and outlives each test, which is why Run reads only the text
    /// appended after its recorded length.
    /// </summary>
    public static readonly string LogFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalin", "VMS", "Log", "BvmsSvcPreReqInstaller.log");

    public WindowsHostFolder()
    {
        // Property initializers run before the constructor body, so Root already names the created
        // folder here.
        Environment.SetEnvironmentVariable("WINDOWS_HOST_DIR", Root);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("windows-host-").FullName;

    /// <summary>
    /// Runs the program and returns its exit code and what it appended to the log.
    /// </summary>
    public static (int ExitCode, string Log) Run(params string[] args)
    {
        // The length is zero when no log exists yet. The program must have created the log by the
        // end of the run, or OpenRead throws.
        var logLength = File.Exists(LogFilePath) ? new FileInfo(LogFilePath).Length : 0;
        var exitCode = Program.Main(args);

        using var log = File.OpenRead(LogFilePath);
        // Starting at the old length skips everything earlier runs wrote.
        log.Position = logLength;

        return (exitCode, new StreamReader(log).ReadToEnd());
    }

    public static string DistinguishedName(string commonName) =>
        string.Format(CultureInfo.InvariantCulture, Defines.DistinguishedNamePattern, commonName);

    /// <summary>
    /// A certificate with its private key, self-signed unless an issuer is given.
    /// </summary>
    public static X509Certificate2 CreateCertificate(string commonName, DateTimeOffset notBefore, DateTimeOffset notAfter, X509Certificate2? issuer = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(DistinguishedName(commonName), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is marked as a CA only when it is self-signed; the extension is critical
        // and sets no path length limit.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer is null, false, 0, true));

        if (issuer is null)
        {
            return request.CreateSelfSigned(notBefore, notAfter);
        }

        // The issued certificate has no private key and serial 1, 2, 3; CopyWithPrivateKey returns
        // a new certificate with the key, so disposing this one is harmless.
        using var certificate = request.Create(issuer, notBefore, notAfter, [1, 2, 3]);

        return certificate.CopyWithPrivateKey(key);
    }

    public static X509Certificate2 CreateCertificate(string commonName) =>
        CreateCertificate(commonName, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

    public X509Certificate2[] Certificates(StoreName storeName, string commonName)
    {
        var folder = Path.Combine(Root, "certificates", "LocalMachine", storeName.ToString());

        return (Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
            .Select(path => path.EndsWith(".pfx")
                ? X509CertificateLoader.LoadPkcs12FromFile(path, null)
                : X509CertificateLoader.LoadCertificateFromFile(path))
            .Where(certificate => certificate.GetNameInfo(X509NameType.SimpleName, false) == commonName)
            .ToArray();
    }

    public void AddCertificate(StoreName storeName, X509Certificate2 certificate)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "certificates", "LocalMachine", storeName.ToString())).FullName;
        // A private key is written, as .pfx, only into My; every other store gets the bare .cer
        // bytes.
        var withKey = certificate.HasPrivateKey && storeName == StoreName.My;

        File.WriteAllBytes(
            Path.Combine(folder, certificate.Thumbprint + (withKey ? ".pfx" : ".cer")),
            withKey ? certificate.Export(X509ContentType.Pfx) : certificate.RawData);
    }

    public void AddCspKey(string keyContainerName)
    {
        using var key = RSA.Create(2048);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "keys", "csp")).FullName, keyContainerName), key.ExportPkcs8PrivateKey());
    }

    /// <summary>
    /// Lists files in all subfolders; a missing folder yields an empty array, so Assert.Empty also
    /// holds before anything is created.
    /// </summary>
    public string[] Files(string folder) =>
        Directory.Exists(Path.Combine(Root, folder)) ? Directory.GetFiles(Path.Combine(Root, folder), "*", SearchOption.AllDirectories) : [];

    public string? GetRegistryValue(string valueName)
    {
        var path = Path.Combine(Root, RegistryKeyPath, valueName);

        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void SetRegistryValue(string valueName, string value)
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, RegistryKeyPath)).FullName, valueName), value);
    }

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so no later code resolves paths
        // into the deleted folder.
        Environment.SetEnvironmentVariable("WINDOWS_HOST_DIR", null);
        Directory.Delete(Root, recursive: true);
    }
}
