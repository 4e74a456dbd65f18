// Stand-in for the Windows Registry (Microsoft.Win32.Registry and RegistryKey): a folder per key
// under registry/ of the host folder, a file holding the text of each value.
using System.IO;
using Ixdalin.Foundation.Core;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

internal sealed class RegistryKey(string name) : System.IDisposable
{
    private string FolderPath => WindowsHost.GetPath(["registry", .. name.Split('\\')]);

    /// <summary>
    /// Null when the key does not exist, as on Windows.
    /// </summary>
    public RegistryKey? OpenSubKey(string subKeyName, bool writable)
    {
        var subKey = new RegistryKey($"{name}\\{subKeyName}");

        return Directory.Exists(subKey.FolderPath) ? subKey : null;
    }

    public RegistryKey CreateSubKey(string subKeyName)
    {
        var subKey = new RegistryKey($"{name}\\{subKeyName}");
        Directory.CreateDirectory(subKey.FolderPath);

        return subKey;
    }

    public object? GetValue(string valueName)
    {
        var path = Path.Combine(FolderPath, valueName);

        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void SetValue(string valueName, object value)
    {
        File.WriteAllText(Path.Combine(FolderPath, valueName), value.ToString());
    }

    public void DeleteValue(string valueName, bool throwOnMissingValue)
    {
        var path = Path.Combine(FolderPath, valueName);

        if (throwOnMissingValue && !File.Exists(path))
        {
            throw new System.ArgumentException($"No value '{valueName}' exists.");
        }

        File.Delete(path);
    }

    public void Dispose()
    {
    }
}
