using System;
using System.Collections.Generic;
using Torvonix.Setup.MSI;
using System.Runtime.InteropServices;
using Torvonix.Setup.GAC;
using Torvonix.Setup.Native;

namespace Torvonix.Setup.Adapters
{
    /// <summary>
    /// Static helpers the setup wizard calls to stage and run packages through Windows Installer
    /// and to undo an installation.
    /// </summary>
    internal static class InstallHelper
    {
        #region Internal members
        //*********************************************************
        /// <summary>
        /// Validates if the Torvonix.exe file exists in given directory
        /// </summary>
        /// <param name="targetDIR">TARGETDIR for torvonix</param>
        /// <returns></returns>
        internal static bool IsTorvonixInstalled(string targetDIR)
        {
            // A null or empty directory counts as not installed, so no path such as
            // "\Torvonix.exe" is probed.
            if (string.IsNullOrEmpty(targetDIR))
                return false;

            string torvonixSmartFile = String.Format("{0}{1}{2}", targetDIR, System.IO.Path.DirectorySeparatorChar, "Torvonix.exe");

            return System.IO.File.Exists(torvonixSmartFile);
        }

        //*********************************************************
        /// <summary>
        /// Installs the specified MSI package
        /// </summary>
        /// <param name="item">InstallItem representing the product</param>
        /// <param name="targetDir">TARGETDIR for installation</param>
        /// <param name="host">Wizard hosting the installation</param>
        /// <returns></returns>
        internal static uint InstallPackage(InstallItem item, string targetDir, SetupWizard host)
        {
            // New copies go under targetDir, but old copies are searched for under the wizard's
            // TARGETDIR property. The two folders can differ.
            string stagingRoot = System.IO.Path.Combine(targetDir, "Staging");
            string setupTarget = host.GetMSIProperty("TARGETDIR", targetDir, true);
            string setupStaging = System.IO.Path.Combine(setupTarget, "Staging");
            // For item.Name "Torvonix.msi" this is "Torvonix", so the patterns below match staged
            // copies such as "Torvonix_123456.msi".
            string productName = System.IO.Path.GetFileNameWithoutExtension(item.Name);
           
            //Make sure we have a blank cleanup property set
            host.SetMSIProperty("SKIPCLEANUP", "0");

            //Clear old msi's
            if (System.IO.Directory.Exists(setupStaging))
            {
                // Once an older staging folder exists, SKIPCLEANUP stays "1" for the new install
                // as well, not only for the removals below.
                host.SetMSIProperty("SKIPCLEANUP", "1");
                string[] mstFiles = System.IO.Directory.GetFiles(setupStaging, string.Format("{0}_*.msi", productName));
                // Every older staged copy is run with REMOVE=ALL. The result is ignored, so a
                // failed removal does not stop the new install.
                foreach (string mstFile in mstFiles)
                {
                    //Uninstall this product
                    uint uiState = MsiNativeMethods.MsiInstallProduct(mstFile,
                        string.Format("REMOVE=ALL SKIPCLEANUP=1 "));
                }
            }

            if (!System.IO.Directory.Exists(stagingRoot))
                System.IO.Directory.CreateDirectory(stagingRoot);

            string productPath = System.IO.Path.Combine(stagingRoot, item.Name);
            // A random suffix gives each run a distinct package file, e.g.
            // "Staging\Torvonix_123456.msi".
            string msiPath = GetOriginalMsiName(productPath);
            System.IO.FileInfo finfo = new System.IO.FileInfo(item.LocalPath);
            // Copying first means the platform change below edits the staged copy, and
            // item.LocalPath is never modified.
            finfo.CopyTo(msiPath, true);


            //Change the platform arch. of the MSI to match the OS arch
            Installer.SetMsiTargetPlatform(msiPath,
                (host.Force32Bit ? ProcessorArchitecture.X86 : Processor.Architecture),
                host.Force32Bit);

            //Prepare the command line
            string msiCommandline = host.GetMsiCommandLine();
            // Without an adapter, the wizard's command line is used unchanged.
            if (item.Adapter != null)
                msiCommandline = item.Adapter.ProcessCommandline(msiCommandline);
            //Install it
            uint retCode = MsiNativeMethods.MsiInstallProduct(msiPath, msiCommandline);

            // Old copies are pruned only on success. After a failure every staged copy stays,
            // including the one just copied.
            if (Installer.IsSuccessful(retCode))
            {
                string currentMsiName = System.IO.Path.GetFileName(msiPath);

                //Clear all msi files in the staging folder
                string[] stagingFiles = System.IO.Directory.GetFiles(stagingRoot, string.Format("{0}_*.msi", productName));

                //Keep the current product executable in the staging folder
                //This is helpful in repairing the product
                foreach (string file in stagingFiles)
                {
                    // The comparison is case-insensitive and culture-invariant, as Windows
                    // compares file names. Only the copy just installed survives.
                    string stagingMsiName = System.IO.Path.GetFileName(file);
                    //Delete if the current file is not same as the one being copied
                    if (string.Compare(currentMsiName, stagingMsiName, true, System.Globalization.CultureInfo.InvariantCulture) != 0)
                        System.IO.File.Delete(file);
                }
            }
            
            

            // The Windows Installer code is returned unchanged, whether or not it signals success.
            return retCode;
        }


        //*********************************************************
        /// <summary>
        /// Remove files for torvonix installation from ngen cache.
        /// </summary>
        /// <param name="path">Installaion directory of torvonix.</param>
        internal static void UninstallFromNgen(string path)
        {
            // Runs Helper.InstallAssembly for every name in Installation._Assemblies. An exception
            // stops the loop and reaches the caller.
            foreach (string
                libraryName in Installation._Assemblies)
            {
                Helper.InstallAssembly(
                    libraryName, true, false, path);
            }
        }
        #endregion

        #region Helper routines
        //************************************************************
        /// <summary>
        /// Creates a TMP name for the incoming MSI file
        /// This is used as workaround for cached MSI files to force
        /// a different hash value for the MSI package
        /// This impacts the ability of the Windows installer to get
        /// a different cache file each time, hence forcing the install to be unique
        /// and not a reinstall operation or repair operation
        /// </summary>
        /// <param name="msiPath"></param>
        /// <returns></returns>
        private static string GetOriginalMsiName(string msiPath)
        {
            // A new clock-seeded Random is created on each call. Next yields 0 to int.MaxValue -
            // 1.
            System.Random rnd = new Random();

            string directory = System.IO.Path.GetDirectoryName(msiPath);
            string filename = System.IO.Path.GetFileNameWithoutExtension(msiPath);
            string extension = System.IO.Path.GetExtension(msiPath);
            string newName = null;
            string newPath = null;

            int rndNo = 0;
            // Draws again while the name is taken, so the copy target does not exist at the time
            // of the check.
            do
            {
                rndNo = rnd.Next();
                newName = System.IO.Path.ChangeExtension(filename + "_" + rndNo, extension);
                newPath = System.IO.Path.Combine(directory, newName);

            } while (new System.IO.FileInfo(newPath).Exists);

            return newPath;
        }
        //*********************************************************
        /// <summary>
        /// Uninstalls the dlls from the GAC
        /// </summary>
        internal static void RemoveFramework()
        {
            // These are simple names with no version or public key token. Each one is handed to
            // GacHelper.Uninstall as it stands.
            string[] AssemblyNames = new string[]
            {
                "DevComponents.DotNetBar2", "PlexityHide.GTP", "DotNetMagic", "Infragistics2.Win.v5.3", "Infragistics2.Shared.v5.3",
                "Infragistics2.Win.UltraWinEditors.v5.3", "Infragistics2.Win.UltraWinGrid.v5.3", "Stimulsoft.Base", "Stimulsoft.Compression",
                "Stimulsoft.Controls", "Stimulsoft.Editor", "Stimulsoft.Report"
            };

            // Each name is tried on its own. A failure is swallowed so the remaining assemblies
            // are still attempted.
            foreach (string assName in AssemblyNames)
            {
                try
                {
                    GacHelper.Uninstall(assName);
                }
                catch
                {
                    ;
                }
            }
        }

        //*********************************************************
        /// <summary>
        /// Removed files and other setup items related to torvonix from local system
        /// </summary>
        /// <param name="installPath">Installation path from where to remove setups</param>
        internal static void RemoveTorvonix(string installPath)
        {
            //In INI file we are storing with a quote at the end. So remove it first.
            if (!string.IsNullOrEmpty(installPath) && installPath[installPath.Length - 1].Equals('"'))
            {
                // Only one trailing quote is removed; any earlier quotes stay in the path.
                installPath = installPath.Substring(0, installPath.Length - 1);
            }
            // On a missing path the method returns after the message, so the Version and Installed
            // keys below are left in place.
            if (string.IsNullOrEmpty(installPath) || !System.IO.Directory.Exists(installPath))
            {
                System.Windows.Forms.MessageBox.Show(string.Format("Specified installation path '{0}' does not exists.\nUninstall will proceed normally. But you wi You will have to manually delete some of the setup files.", installPath), Literals._ApplicationTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            //USe the ngen tp remove old files...
            try
            {
                // Ngen failures are ignored so that staging cleanup and key removal still run.
                UninstallFromNgen(installPath);
            }
            catch
            {
                ;
            }
            // This is "Torvonix", so the pattern "Torvonix*.msi" matches the plain package and
            // every suffixed copy.
            string fileName = System.IO.Path.GetFileNameWithoutExtension("Torvonix.msi");
            string stagingPath = string.Format("{0}{1}{2}", installPath, System.IO.Path.DirectorySeparatorChar, "Staging");
            if (System.IO.Directory.Exists(stagingPath))
            {
                ClearStaggingFiles(stagingPath, fileName);
            }

            // The keys are deleted last, and only after the path was found to exist.
            Constants.DeleteKey("Version");
            Constants.DeleteKey("Installed");
        }
        //*********************************************************
        /// <summary>
        /// Clear any stall msi file in the directory
        /// </summary>
        /// <param name="path"></param>
        private static void ClearStaggingFiles(string path, string fileName)
        {
            // Each delete is guarded on its own, so one locked file does not block the others.
            string[] files = System.IO.Directory.GetFiles(path, string.Format("{0}*.msi", fileName));
            foreach (string file in files)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch { }
            }

            try
            {
                // Folders are removed bottom-up, and only while empty. Delete is not recursive and
                // throws otherwise, and the catch below then ends the chain.
                if (System.IO.Directory.GetFiles(path).Length < 1)
                {
                    // The parent is taken before the staging folder is deleted.
                    System.IO.DirectoryInfo parentDeletable = new System.IO.DirectoryInfo(path).Parent;
                    System.IO.Directory.Delete(path);
                    // Only subfolders are checked here. Leftover files make Delete throw and stop
                    // the climb.
                    if (parentDeletable.GetDirectories().Length < 1)
                    {
                        parentDeletable.Delete();
                        // The grandparent is removed only when it has no files and no subfolders.
                        // At a drive root, Parent is null and the resulting throw is swallowed.
                        if (parentDeletable.Parent.GetDirectories().Length < 1 && parentDeletable.Parent.GetFiles().Length < 1)
                        {
                            //Remove the target directory if no more files in it.
                            parentDeletable.Parent.Delete();
                        }
                    }
                }
            }
            catch { }
            

           
        }
        #endregion
    }

}
