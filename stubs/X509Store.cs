// Stand-in for the Windows machine certificate stores (X509Store): a folder per store under
// certificates/<StoreLocation>/<StoreName>/ of the host folder, <thumbprint>.pfx for a certificate
// with its private key, <thumbprint>.cer for one without.
using System;
using System.IO;
using Ixdalin.Foundation.Core;

namespace System.Security.Cryptography.X509Certificates;

internal sealed class X509Store(StoreName storeName, StoreLocation storeLocation) : IDisposable
{
    private string FolderPath => WindowsHost.GetPath("certificates", storeLocation.ToString(), storeName.ToString());

    public X509Certificate2Collection Certificates
    {
        get
        {
            var certificates = new X509Certificate2Collection();

            foreach (var path in Directory.Exists(FolderPath) ? Directory.GetFiles(FolderPath) : [])
            {
                certificates.Add(Path.GetExtension(path) == ".pfx"
                    ? X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable)
                    : X509CertificateLoader.LoadCertificateFromFile(path));
            }

            return certificates;
        }
    }

    public void Open(OpenFlags flags)
    {
        if (flags.HasFlag(OpenFlags.ReadWrite))
        {
            Directory.CreateDirectory(FolderPath);
        }
    }

    /// <summary>
    /// Adding a certificate that is there already replaces it, with the key it now comes with.
    /// </summary>
    public void Add(X509Certificate2 certificate)
    {
        Remove(certificate);

        if (certificate.HasPrivateKey)
        {
            File.WriteAllBytes(GetPath(certificate, ".pfx"), certificate.Export(X509ContentType.Pfx));
        }
        else
        {
            File.WriteAllBytes(GetPath(certificate, ".cer"), certificate.RawData);
        }
    }

    public void Remove(X509Certificate2 certificate)
    {
        File.Delete(GetPath(certificate, ".pfx"));
        File.Delete(GetPath(certificate, ".cer"));
    }

    public void Dispose()
    {
    }

    private string GetPath(X509Certificate2 certificate, string extension) => Path.Combine(FolderPath, certificate.Thumbprint + extension);
}
