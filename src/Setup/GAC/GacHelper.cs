using System.Runtime.InteropServices;

namespace Torvonix.Setup.GAC
{
    internal static class GacHelper
    {
        /// <summary>
        /// Removes the assembly from the global assembly cache; a failing HRESULT throws.
        /// </summary>
        internal static void Uninstall(string assemblyName)
        {
            NativeMethods.IAssemblyCache cache;
            Marshal.ThrowExceptionForHR(NativeMethods.CreateAssemblyCache(out cache, 0));
            int disposition;
            Marshal.ThrowExceptionForHR(cache.UninstallAssembly(0, assemblyName, System.IntPtr.Zero, out disposition));
        }
    }
}
