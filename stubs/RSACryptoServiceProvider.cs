// Stand-in for the Windows machine key containers of CSP (RSACryptoServiceProvider): a container
// is a file keys/csp/<container name> of the host folder, holding the key as PKCS#8.
using System.IO;
using System.Runtime.Versioning;
using Ixdalin.Foundation.Core;

namespace System.Security.Cryptography;

[SupportedOSPlatform("windows")]
internal sealed class RSACryptoServiceProvider
{
    private readonly string path;

    /// <summary>
    /// Opens the named container; with <see cref="CspProviderFlags.UseExistingKey"/> a missing one
    /// throws, as on Windows.
    /// </summary>
    public RSACryptoServiceProvider(CspParameters parameters)
    {
        path = WindowsHost.GetPath("keys", "csp", parameters.KeyContainerName!);

        if (!File.Exists(path) && parameters.Flags.HasFlag(CspProviderFlags.UseExistingKey))
        {
            throw new CryptographicException("Keyset does not exist.");
        }
    }

    public bool PersistKeyInCsp { get; set; } = true;

    /// <summary>
    /// Releases the key, deleting the container when the key is not to be persisted.
    /// </summary>
    public void Clear()
    {
        if (!PersistKeyInCsp)
        {
            File.Delete(path);
        }
    }
}
