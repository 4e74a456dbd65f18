using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Security.Certificates;
using static Ixdalin.Vms.Installer.Utility.Tests.WindowsHostFolder;

namespace Ixdalin.Vms.Installer.Utility.Tests;

/// <summary>
/// The program's actions, run through <see cref="Program.Main"/> on the Windows host stand-in.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and
    /// WINDOWS_HOST_DIR value, and Dispose deletes it afterwards.
    /// </summary>
    private readonly WindowsHostFolder host = new();

    public void Dispose() => host.Dispose();

    /// <summary>
    /// An argument after --debug and an unknown action are both rejected with -1.
    /// </summary>
    [Theory]
    [InlineData("install-server", "--debug", "extra")]
    [InlineData("bogus")]
    public void WrongArgumentsShowUsageAndFail(params string[] args)
    {
        var output = new StringWriter();
        var standardOutput = Console.Out;
        // The console is captured to read the usage text. The finally block restores it even when
        // the assertion fails, so later tests do not write into this StringWriter.
        Console.SetOut(output);

        try
        {
            Assert.Equal(-1, Program.Main(args));
        }
        finally
        {
            Console.SetOut(standardOutput);
        }

        Assert.Contains("USAGE:", output.ToString());
        Assert.Contains("<install-client|install-server|uninstall> [--debug]", output.ToString());
    }

    [Fact]
    public void InstallServerCreatesRootAndServerCertificates()
    {
        Assert.Equal(0, Run("install-server").ExitCode);

        var root = Assert.Single(host.Certificates(StoreName.My, "VmsRoot"));
        Assert.True(root.HasPrivateKey);
        // The root is in My with its private key, and the same certificate, matched by thumbprint,
        // is in Root.
        Assert.Equal(root.Thumbprint, Assert.Single(host.Certificates(StoreName.Root, "VmsRoot")).Thumbprint);

        var leaf = Assert.Single(host.Certificates(StoreName.My, "VmsLeaf"));
        Assert.Contains(Dns.GetHostName(), SubjectAlternativeNames(leaf)!.EnumerateDnsNames());
        var akka = Assert.Single(host.Certificates(StoreName.My, "VmsInt"));
        // The VmsInt certificate carries no subject alternative name extension at all.
        Assert.Null(SubjectAlternativeNames(akka));

        foreach (var certificate in new[] { leaf, akka })
        {
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(root.SubjectName.Name, certificate.IssuerName.Name);
            Assert.True(CertificatePredicates.ChainsTo(root, DateTime.UtcNow)(certificate));
        }

        var leafName = leaf.SubjectName.Name;
        // Both registry values receive the leaf's subject name after a first installation.
        Assert.Equal(leafName, host.GetRegistryValue("ServerCertificateSubjectName"));
        Assert.Equal(leafName, host.GetRegistryValue("TokenSigningCertificateSubjectName"));
        // One CNG key file is expected for each of the three generated certificates.
        Assert.Equal(["VmsInt", "VmsLeaf", "VmsRoot"], host.Files("keys/cng").Select(Path.GetFileName).Order());
    }

    [Fact]
    public void InstallServerKeepsValidCertificatesAndRotatesForExternalAddress()
    {
        Assert.Equal(0, Run("install-server").ExitCode);
        // File names contain thumbprints, so an identical file list after the second run means no
        // certificate was replaced.
        var before = host.Files("certificates").Order().ToArray();

        Assert.Equal(0, Run("install-server").ExitCode);
        Assert.Equal(before, host.Files("certificates").Order());

        var root = Assert.Single(host.Certificates(StoreName.My, "VmsRoot"));
        var oldLeaf = Assert.Single(host.Certificates(StoreName.My, "VmsLeaf"));
        // Setting an external address must force a new leaf that carries it. The custom subject
        // name must survive, as the check at the end shows.
        host.SetRegistryValue("ServerCertificateExternalAddress", "192.0.2.10");
        host.SetRegistryValue("ServerCertificateSubjectName", DistinguishedName("Custom"));

        Assert.Equal(0, Run("install-server").ExitCode);

        var leaf = Assert.Single(host.Certificates(StoreName.My, "VmsLeaf"));
        Assert.NotEqual(oldLeaf.Thumbprint, leaf.Thumbprint);
        Assert.Contains(IPAddress.Parse("192.0.2.10"), SubjectAlternativeNames(leaf)!.EnumerateIPAddresses());
        Assert.True(CertificatePredicates.ChainsTo(root, DateTime.UtcNow)(leaf));
        Assert.Equal(root.Thumbprint, Assert.Single(host.Certificates(StoreName.My, "VmsRoot")).Thumbprint);
        Assert.Equal(DistinguishedName("Custom"), host.GetRegistryValue("ServerCertificateSubjectName"));
    }

    [Fact]
    public void InstallServerRemovesLegacyAndExpiredCertificates()
    {
        // The legacy root, the legacy personal certificate and the CSP container are all expected
        // to be removed.
        host.AddCertificate(StoreName.Root, CreateCertificate("BvmsRoot"));
        host.AddCertificate(StoreName.My, CreateCertificate("IxdalinVms"));
        host.AddCspKey("IxdalinVmsKeys");
        // The expired and the valid certificate share a common name, so only the validity window
        // decides which one is removed.
        var expired = CreateCertificate("BvmsLprServer", DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddDays(-1));
        var valid = CreateCertificate("BvmsLprServer");
        host.AddCertificate(StoreName.My, expired);
        host.AddCertificate(StoreName.My, valid);

        Assert.Equal(0, Run("install-server").ExitCode);

        Assert.Empty(host.Certificates(StoreName.Root, "BvmsRoot"));
        Assert.Empty(host.Certificates(StoreName.My, "IxdalinVms"));
        Assert.Empty(host.Files("keys/csp"));
        Assert.Equal(valid.Thumbprint, Assert.Single(host.Certificates(StoreName.My, "BvmsLprServer")).Thumbprint);
    }

    [Fact]
    public void InstallClientRemovesFormerRootCertificates()
    {
        host.AddCertificate(StoreName.Root, CreateCertificate("BvmsRoot"));
        host.AddCertificate(StoreName.AuthRoot, CreateCertificate("BvmsRootLegacy"));

        Assert.Equal(0, Run("install-client").ExitCode);

        // The client action removes the former roots from both Root and AuthRoot and adds nothing,
        // so no certificate file is left.
        Assert.Empty(host.Files("certificates"));
    }

    [Fact]
    public void UninstallRemovesCertificatesKeysAndRegistryValues()
    {
        Assert.Equal(0, Run("install-server").ExitCode);
        // An external address set by hand must also be removed, leaving no registry file at all.
        host.SetRegistryValue("ServerCertificateExternalAddress", "vms.example.test");

        Assert.Equal(0, Run("uninstall").ExitCode);

        Assert.Empty(host.Files("certificates"));
        Assert.Empty(host.Files("keys"));
        Assert.Empty(host.Files("registry"));
    }

    [Fact]
    public void DebugAddsDebugLinesToTheLog()
    {
        // Run returns only what this run appended, so the first log cannot contain lines from
        // earlier tests.
        var (exitCode, log) = Run("uninstall");
        Assert.Equal(0, exitCode);
        Assert.Contains(" INFO ", log);
        Assert.DoesNotContain(" DEBUG ", log);

        (exitCode, log) = Run("UNINSTALL", "--debug");
        Assert.Equal(0, exitCode);
        Assert.Contains(" DEBUG ", log);
    }

    [Fact]
    public void FailureToWriteAStoreFailsInstallServerAndIsLogged()
    {
        // A file stands where the My store folder belongs, so creating that folder or writing a
        // certificate into it fails. The root certificate is the first one the log reports as
        // failing to add.
        Directory.CreateDirectory(Path.Combine(host.Root, "certificates", "LocalMachine"));
        File.WriteAllText(Path.Combine(host.Root, "certificates", "LocalMachine", "My"), "not a store");

        var (exitCode, log) = Run("install-server");

        Assert.Equal(-1, exitCode);
        Assert.Contains(" ERROR Failed to add certificate 'CN=VmsRoot", log);
    }

    /// <summary>
    /// Null when there is no such extension; SingleOrDefault throws if there are two.
    /// </summary>
    private static X509SubjectAlternativeNameExtension? SubjectAlternativeNames(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().SingleOrDefault();
}
