// Stand-in for the Windows machine key storage of CNG (CngKey and RSACng): a named RSA key is a file
// keys/cng/<key name> of the host folder, holding the key as PKCS#8.
using System.IO;
using System.Linq;
using Ixdalin.Foundation.Core;

namespace System.Security.Cryptography;

internal sealed class CngKey : IDisposable
{
    private readonly string name;

    private CngKey(string name, byte[] pkcs8PrivateKey)
    {
        this.name = name;
        Pkcs8PrivateKey = pkcs8PrivateKey;
    }

    internal byte[] Pkcs8PrivateKey { get; }

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options)
    {
        return File.Exists(GetPath(keyName));
    }

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options)
    {
        if (!Exists(keyName, provider, options))
        {
            throw new CryptographicException($"The key '{keyName}' does not exist.");
        }

        return new CngKey(keyName, File.ReadAllBytes(GetPath(keyName)));
    }

    /// <summary>
    /// Creates an RSA key of the "Length" parameter's size; a key of the same name is replaced only
    /// with <see cref="CngKeyCreationOptions.OverwriteExistingKey"/>.
    /// </summary>
    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
    {
        if (File.Exists(GetPath(keyName)) && !parameters.KeyCreationOptions.HasFlag(CngKeyCreationOptions.OverwriteExistingKey))
        {
            throw new CryptographicException($"The key '{keyName}' already exists.");
        }

        var length = BitConverter.ToInt32(parameters.Parameters.Single(property => property.Name == "Length").GetValue());
        using var rsa = RSA.Create(length);
        var key = new CngKey(keyName, rsa.ExportPkcs8PrivateKey());

        Directory.CreateDirectory(Path.GetDirectoryName(GetPath(keyName))!);
        File.WriteAllBytes(GetPath(keyName), key.Pkcs8PrivateKey);

        return key;
    }

    public void Delete()
    {
        File.Delete(GetPath(name));
    }

    public void Dispose()
    {
    }

    private static string GetPath(string keyName) => WindowsHost.GetPath("keys", "cng", keyName);
}

/// <summary>
/// The RSA key of a <see cref="CngKey"/>.
/// </summary>
internal sealed class RSACng : RSA
{
    private readonly RSA rsa = RSA.Create();

    public RSACng(CngKey key)
    {
        rsa.ImportPkcs8PrivateKey(key.Pkcs8PrivateKey, out _);
        KeySizeValue = rsa.KeySize;
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters) => rsa.ExportParameters(includePrivateParameters);

    public override void ImportParameters(RSAParameters parameters) => rsa.ImportParameters(parameters);

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => rsa.SignHash(hash, hashAlgorithm, padding);

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => rsa.VerifyHash(hash, signature, hashAlgorithm, padding);

    protected override void Dispose(bool disposing)
    {
        rsa.Dispose();
        base.Dispose(disposing);
    }
}
