/*
 * Provides the setup's security checks. One tells whether the process runs as an administrator,
 * and it is computed once when the type is initialized. Another checks a file's Authenticode
 * signature through WinVerifyTrust at a chosen UI level. IsVerifiable tells whether a file name
 * ends in one of four extensions. A separate holder class exposes two one-character strings as
 * advertise flags.
 */
using System;

using System.IO;

using System.Threading;

using System.Security.Principal;

using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Torvonix.Setup.Native
{
    class Security
    {
        /// <summary>
        /// This runs once, when the type is first used, so role changes made later are never seen.
        /// </summary>
        static bool isAdmin = GetIsAdministrator();
        
        private Security(){}


        static bool GetIsAdministrator()
        {
            AppDomain myDomain = Thread.GetDomain();
            // Sets the principal policy for the whole AppDomain so that Thread.CurrentPrincipal is
            // a WindowsPrincipal, which the cast below relies on.
            myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            WindowsPrincipal myPrincipal = (WindowsPrincipal)Thread.CurrentPrincipal;
            return myPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        internal static bool IsAdministrator
        {
            get { return isAdmin; }
        }

        internal unsafe static bool VerifySignedFile(IWin32Window owner, string fileName, bool showNegativeUI, bool showPositiveUI)
        {
            // Pins the string so its address stays valid while the native call reads it through
            // pcwszFilePath.
            fixed (char* fileNamePtr = fileName)
            {
                Guid actionGuid = NativeConstants.WINTRUST_ACTION_GENERIC_VERIFY_V2;
                NativeStructs.WINTRUST_FILE_INFO fileInfo;
                fileInfo = new NativeStructs.WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)sizeof(NativeStructs.WINTRUST_FILE_INFO);
                fileInfo.pcwszFilePath = fileNamePtr;
                NativeStructs.WINTRUST_DATA data;
                data = new NativeStructs.WINTRUST_DATA();
                data.cbStruct = (uint)sizeof(NativeStructs.WINTRUST_DATA);

                // Maps the two flags to WinTrust UI choices: 2 shows no UI, 3 shows UI only on
                // success, 4 shows UI only on failure, and 1 shows all UI.
                if (!showNegativeUI && !showPositiveUI)
                {
                    data.dwUIChoice = 2;
                }
                else if (!showNegativeUI && showPositiveUI)
                {
                    data.dwUIChoice = 3;
                }
                else if (showNegativeUI && !showPositiveUI)
                {
                    data.dwUIChoice = 4;
                }
                else
                {
                    data.dwUIChoice = 1;
                }

                // Revocation is checked for the whole certificate chain, and the union choice
                // selects the file-info variant that pInfo points to.
                data.fdwRevocationChecks = 1;
                data.dwUnionChoice = 1;
                // Points at a stack local that stays alive until the call returns inside this
                // fixed block.
                data.pInfo = (void*)&fileInfo;
                // A null owner means the WinTrust UI gets no parent window.
                IntPtr hwnd = (owner == null) ? IntPtr.Zero : owner.Handle;
                int val = NativeMethods.WinVerifyTrust(hwnd, ref actionGuid, ref data);
                // Only the raw handle was passed, so owner is kept reachable until after the
                // native call.
                GC.KeepAlive(owner);
                // Only a zero result counts as trusted.
                return (val == 0);
            }
        }

        internal static bool IsVerifiable(string name)
        {
            // A name with no extension gives an empty string and so returns false. A null name
            // makes ext null, and the first Equals call then throws.
            string ext = Path.GetExtension(name);
            return (ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".cab", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                    || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Holds two one-character strings built from the characters with codes 0 and 1. The private
    /// constructor prevents instances.
    /// </summary>
    sealed class MsiAdvertiseProductFlag
    {
        public static readonly string MachineAssign = '\0'.ToString();
        public static readonly string UserAssign = '\x1'.ToString();

        private MsiAdvertiseProductFlag()
        {
        }
    }
}
