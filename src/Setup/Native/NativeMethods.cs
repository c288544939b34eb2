/*
 * Declares the native calls and structures the setup code uses: system information from kernel32,
 * special folder paths from shell32 and signature checks from wintrust. The structs use sequential
 * layout so their fields line up with the native definitions. Pointer-sized members are IntPtr,
 * UIntPtr or raw pointers, so each layout fits both 32-bit and 64-bit processes. The public
 * SHGetFolderPath overload wraps the private import and turns its HRESULT into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Torvonix.Setup.Native
{
    /// <summary>
    /// The architectures the setup code tells apart; Installer.SetMsiTargetPlatform treats only X64
    /// as 64-bit.
    /// </summary>
    internal enum ProcessorArchitecture
    {
        X86,
        X64,
        Unknown
    }

    internal static class NativeMethods
    {
        [DllImport(Constants.Kernel32Library)]
        internal static extern void GetSystemInfo(ref NativeStructs.SYSTEM_INFO lpSystemInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetFolderPathW")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        /// <summary>
        /// The path of the special folder that csidl names; a failing HRESULT throws.
        /// </summary>
        internal static string SHGetFolderPath(int csidl)
        {
            // The native call needs a buffer of at least MAX_PATH, which is 260 characters.
            StringBuilder path = new StringBuilder(260);
            int hr = SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, 0, path);
            Marshal.ThrowExceptionForHR(hr);
            return path.ToString();
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref NativeStructs.WINTRUST_DATA pWVTData);
    }

    internal static class NativeStructs
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            /// <summary>
            /// The native mask is pointer-sized, hence UIntPtr rather than uint.
            /// </summary>
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public char* pcwszFilePath;
            public IntPtr hFile;
            public Guid* pgKnownSubject;
        }

        /// <summary>
        /// Fields follow the native WINTRUST_DATA in order, so none may be moved or dropped. The
        /// raw pointer fields are why the struct must be unsafe.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal unsafe struct WINTRUST_DATA
        {
            public uint cbStruct;
            public void* pPolicyCallbackData;
            public void* pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public void* pInfo;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public char* pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }
    }

    internal static class NativeConstants
    {
        /// <summary>
        /// A Guid shaped for WinVerifyTrust's pgActionID parameter.
        /// </summary>
        internal static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    }
}
