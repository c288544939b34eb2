/*
 * Edits an MSI package's Template summary property and sorts Windows Installer return codes.
 * SetMsiTargetPlatform opens the database in transaction mode, rewrites the platform part of the
 * template, persists the summary and commits, closing each handle in finally. Any non-zero result
 * along the way goes through Check, which throws.
 */
using System;
using System.ComponentModel;
using System.Text;
using Torvonix.Setup.Native;

namespace Torvonix.Setup.MSI
{
    internal static class Installer
    {
        private const uint PID_TEMPLATE = 7;
        private const uint VT_LPSTR = 30;
        private const uint ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        internal const uint ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// Sets the platform of the package's Template summary property ("x64;1033" or "Intel;1033")
        /// to the machine's, or to Intel when 32 bits are forced; its languages are kept.
        /// </summary>
        internal static void SetMsiTargetPlatform(string msiPath, ProcessorArchitecture architecture, bool force32Bit)
        {
            // Example: X64 with force32Bit gives Intel, and X86 or Unknown gives Intel whatever
            // the flag.
            string platform = (architecture == ProcessorArchitecture.X64 && !force32Bit) ? "x64" : "Intel";
            IntPtr database;
            Check(MsiNativeMethods.MsiOpenDatabase(msiPath, (IntPtr)MsiDbPersistMode.Transact, out database), msiPath);
            try
            {
                IntPtr summary;
                // An update count of 1 lets one property be changed through this handle.
                Check(MsiNativeMethods.MsiGetSummaryInformation(database, null, 1, out summary), msiPath);
                try
                {
                    uint dataType;
                    int intValue;
                    FILETIME time = new FILETIME();
                    StringBuilder template = new StringBuilder(256);
                    // length passes the buffer's size in.
                    uint length = (uint)template.Capacity;
                    Check(MsiNativeMethods.MsiSummaryInfoGetProperty(summary, PID_TEMPLATE, out dataType, out intValue, ref time, template, ref length), msiPath);
                    // This keeps everything after the first ';', so "x64;1033" leaves "1033". With
                    // no ';', IndexOf gives -1 and the whole template is kept.
                    string languages = template.ToString().Substring(template.ToString().IndexOf(';') + 1);
                    Check(MsiNativeMethods.MsiSummaryInfoSetProperty(summary, PID_TEMPLATE, VT_LPSTR, 0, ref time, platform + ";" + languages), msiPath);
                    // Persist writes the summary into the open transaction; only the commit below
                    // puts it in the file.
                    Check(MsiNativeMethods.MsiSummaryInfoPersist(summary), msiPath);
                }
                finally
                {
                    MsiNativeMethods.MsiCloseHandle(summary);
                }
                Check(MsiNativeMethods.MsiDatabaseCommit(database), msiPath);
            }
            finally
            {
                MsiNativeMethods.MsiCloseHandle(database);
            }
        }

        internal static bool IsSuccessful(uint code)
        {
            // 3010 and 1641 both mean the install worked but a restart is involved.
            return code == 0 || code == ERROR_SUCCESS_REBOOT_REQUIRED || code == ERROR_SUCCESS_REBOOT_INITIATED;
        }

        private static void Check(uint code, string msiPath)
        {
            if (code != 0)
                throw new Win32Exception((int)code, String.Format("Windows Installer error {0} on '{1}'.", code, msiPath));
        }
    }
}
