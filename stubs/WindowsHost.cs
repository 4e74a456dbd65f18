// Stand-in for the Windows host (not a Windows API): the folder that holds the state of the other
// stand-ins in stubs/. Compiled into Ixdalin.Foundation.Core only when the build is not on Windows.
using System;
using System.IO;

namespace Ixdalin.Foundation.Core;

internal static class WindowsHost
{
    /// <summary>
    /// A path under the folder that WINDOWS_HOST_DIR names (default /var/lib/windows-host), read
    /// on each call.
    /// </summary>
    public static string GetPath(params string[] parts)
    {
        var root = Environment.GetEnvironmentVariable("WINDOWS_HOST_DIR");

        return Path.Combine([string.IsNullOrEmpty(root) ? "/var/lib/windows-host" : root, .. parts]);
    }
}
