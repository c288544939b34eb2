/*
 * Exposes the global assembly cache through fusion.dll: CreateAssemblyCache hands back an
 * IAssemblyCache COM object, whose methods then install, query or uninstall assemblies by name or
 * manifest path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Torvonix.Setup.GAC
{
    [SuppressUnmanagedCodeSecurity()]
    internal static class NativeMethods
    {
        #region Native methods

        #region Memory routines
        /// <summary>
        /// Returns an HRESULT, and the out interface is only usable when that value signals
        /// success.
        /// </summary>
        [DllImport("fusion.dll")]
        internal static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, int dwReserved);
        #endregion

        #endregion

        #region Native interfaces - IAssemblyCache
        /// <summary>
        /// Methods of an IUnknown-based imported interface are bound by their position in the
        /// vtable, so their declaration order must not change.
        /// </summary>
        [ComImport()]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
        internal interface IAssemblyCache
        {
            /// <summary>
            /// PreserveSig makes each method return the raw HRESULT as an int instead of throwing,
            /// so callers must check it.
            /// </summary>
            [MethodImplAttribute(MethodImplOptions.PreserveSig)]
            int UninstallAssembly(int dwFlags, [MarshalAs(
                    UnmanagedType.LPWStr)] string pszAssemblyName, IntPtr pvReserved, out
                    int pulDisposition);

            [MethodImplAttribute(MethodImplOptions.PreserveSig)]
            int QueryAssemblyInfo(int dwFlags, [MarshalAs(
                UnmanagedType.LPWStr)] string pszAssemblyName, IntPtr pAsmInfo);

            [MethodImplAttribute(MethodImplOptions.PreserveSig)]
            int CreateAssemblyCacheItem(int dwFlags, IntPtr pvReserved,
            out IntPtr ppAsmItem, [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName);

            [MethodImplAttribute(MethodImplOptions.PreserveSig)]
            int CreateAssemblyScavenger(out Object ppAsmScavenger);

            [MethodImplAttribute(MethodImplOptions.PreserveSig)]
            int InstallAssembly(int dwFlags, [MarshalAs(
                UnmanagedType.LPWStr)] string pszManifestFilePath, IntPtr pvReserved);
        }
        #endregion
    }
}
