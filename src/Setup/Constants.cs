/*
 * Collects the setup program's shared values: native library names, package and database file
 * names, download and update-service locations, registry paths and installation option names. Two
 * helpers act on the machine. GetImageDownloadsPath makes sure a scratch folder exists under the
 * user's temp directory. DeleteKey removes one named value from the installation subkey under
 * HKEY_LOCAL_MACHINE. Neither helper depends on being called in any order.
 */
#region

using System;
using System.IO;
using Microsoft.Win32;
using Torvonix.Dal.Common;

#endregion

namespace Torvonix.Setup
{
    /// <summary>
    /// Constant values for the setup programm
    /// </summary>
    internal static class Constants
    {
        internal const String Kernel32Library = "kernel32.dll";
        internal const String SetupAPILibrary = "SetupApi.dll";
        internal const String MSILibrary = "msi.dll";

        internal const String TorvonixAssembly = "Torvonix.exe";

        internal const String _DownloadPath = "https://downloads.example/Download/";
        internal const String _UpdateServiceURL = "https://services.example/ECommerce-WS/Admin/Update.asmx";
        /// <summary>
        /// This is static readonly rather than const because its value comes from a field of
        /// another class, read once when this type is initialized.
        /// </summary>
        internal static readonly String SSCEAssemblyName = ConnectionProfile.SqlServerCeProvider;
        internal const String _FrameworkMSI = "JalraRen.msi";
        internal const String _MSIName = "Torvonix.msi";
        internal const String SSCEDatabaseName = "Torvonix.sdf";
        /// <summary>
        /// Fills in a full assembly display name from four parts in this order: name, version,
        /// culture and public key token.
        /// </summary>
        internal const String _AssemblyLoadFormat = "{0}, Version={1}, Culture={2}, PublicKeyToken={3}";

        /// <summary>
        /// Built at type initialization by appending the archive name to _DownloadPath, so it
        /// always points into the same download folder.
        /// </summary>
        internal static readonly String _SSCEDBPath = String.Format("{0}Torvonix.zip", _DownloadPath);
        internal const String _SSCEDownloadFolder = "Components/Microsoft/";
        internal const String _SSCEMsiBaseName = "SSCERuntime-ENU";

        /// <summary>
        /// The trailing backslash lets DeleteKey append _RegistryInstallationSubkey by plain
        /// concatenation, without adding a separator.
        /// </summary>
        internal const String _RegistryKey = @"SOFTWARE\Torvonix Ltd\";
        internal const String _RegistryInstallationSubkey = "Install";
        internal const String _StagingDirectoryName = "Staging";

        #region Misc

        /// <summary>
        /// Returns the folder path without a trailing separator and creates the folder if needed,
        /// so callers can write into it at once.
        /// </summary>
        internal static String GetImageDownloadsPath()
        {
            String dir = String.Concat(Path.GetTempPath(), Path.DirectorySeparatorChar, "Torvonix");
            if (!Directory.Exists(dir))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(dir);
            }

            return dir;
        }

        #endregion

        #region Installation options

        internal static class PropertyNames
        {
            internal const String CheckForUpdates = "CHECKFORUPDATES";
            internal const String CheckForBetas = "CHECKFORBETAS";
            internal const String TargetDir = "TARGETDIR";
            internal const String SkipCleanup = "SKIPCLEANUP";
            internal const String UsingWizard = "USINGWIZARD";

            // All item properties begin with a lowercase letter.
            // These may need to be promoted to installation options.
            internal const String ProductCode = "ProductCode";
            internal const String Version = "Version";
            internal const String FxVersion = "FxVersion";
            internal const String FxProductCode = "FxProductCode";
            internal const String Installed = "Installed";
            internal const String Stamp = "Stamp";
            internal const String ConnectionString = "ConnectionString";
        }

        #endregion

        #region Registry operations

        /// <summary>
        /// Does nothing for a null or empty value name. Opens the installation subkey for writing
        /// and deletes the named value if the key exists. DeleteValue with false does not throw
        /// when the value is absent. Any exception, such as a refused write to HKEY_LOCAL_MACHINE,
        /// is swallowed, so the caller cannot tell whether anything was deleted.
        /// </summary>
        internal static void DeleteKey(String property)
        {
            if (String.IsNullOrEmpty(property))
            {
                return;
            }
            try
            {
                // For example, this yields the base registry path followed by "Install".
                String pathName = String.Format("{0}{1}", _RegistryKey, _RegistryInstallationSubkey);

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(pathName, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(property, false);
                    }
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
