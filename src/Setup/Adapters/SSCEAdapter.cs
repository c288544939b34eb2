/*
 * Fits the SSCE runtime package to the InstallAdapter contract. Whether it can be installed and
 * whether it is already installed both come from ConnectionProfile. Installation first removes the
 * assembly from the GAC, then runs the package through InstallHelper. Repair is not offered.
 * Static members build the download location and the installer file names.
 */
using Torvonix.Setup.GAC;
using Torvonix.Dal.Common;

namespace Torvonix.Setup.Adapters
{
    class SSCEAdapter : InstallAdapter
    {
        InstallItem m_InstallItem;
        /// <summary>
        /// This flag is set by the caller and reported unchanged as IsX64Supported.
        /// </summary>
        bool m_Is64Bit;
        internal SSCEAdapter(InstallItem item, bool is64bit)
        {
            m_InstallItem = item;
            m_Is64Bit = is64bit;
        }

        internal override bool IsX64Supported
        {
            get { return m_Is64Bit; }
        }

        internal override bool RepairSupported
        {
            get { return false; }
        }

        internal override bool CanInstall
        {
            get { return ConnectionProfile.IsSSCESupported(); }
        }

        internal override bool IsInstalled()
        {
            return ConnectionProfile.IsSSCEInstalled();
        }

        internal override uint Install(string targetDir, SetupWizard host)
        {
            // Any earlier assembly is removed from the GAC first, and that result is ignored, so
            // only the package's status code is returned.
            UnInstall();
            uint Result = InstallHelper.InstallPackage(m_InstallItem, targetDir, host); 
            return  Result;
        }

        internal override uint UnInstall()
        {
            // Every exception from the GAC removal is discarded, so this method always returns 0.
            try
            {
                GacHelper.Uninstall(Constants.SSCEAssemblyName);
            }
            catch { }
            return 0;
        }

        internal override uint Repair()
        {
            // Reports success without doing any work, which matches RepairSupported being false.
            return 0;
        }

        internal override string ProcessCommandline(string commandLine)
        {
            // Unlike the base method, which returns the command line unchanged, this drops the
            // incoming command line.
            return string.Empty;
        }

        internal static string DownloadPath
        {
            get
            {
                return string.Format("{0}/{1}", "https://www.vendor.example/Download/", "Components/Microsoft/");
            }
        }

        internal static string InstallerName
        {
            get
            {
                // Gives "SSCERuntime-ENU.msi". InstallerNameX86 inserts "-x86" before the
                // extension.
                return string.Format("{0}.msi", "SSCERuntime-ENU");
            }
        }

        internal static string InstallerNameX86
        {
            get
            {
                return string.Format("{0}-x86.msi", "SSCERuntime-ENU");
            }
        }
    }
}
