/*
 * Installs one file by copying an install item's local file to a destination path fixed at
 * construction, and counts the component as installed whenever that path exists. Install first
 * removes any earlier copy, creates the destination directory if it is missing and overwrites the
 * target. Every operation returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Torvonix.Setup.Adapters
{
    class SimpleInstallAdapter : InstallAdapter
    {
        #region fields

        InstallItem m_InstallItem;
        String m_Destination;

        #endregion fields

        #region Constructors

        internal SimpleInstallAdapter(InstallItem item, String destn)
        {
            m_InstallItem = item;
            m_Destination = destn;
        }

        #endregion Constructors

        #region InstallAdapter overrides
        internal override bool IsX64Supported
        {
            get { return true; }
        }

        internal override bool RepairSupported
        {
            get { return false; }
        }

        internal override bool CanInstall
        {
            get { return true; }
        }

        internal override bool IsInstalled()
        {
            return File.Exists(m_Destination);
        }

        internal override UInt32 Install(String targetDir, SetupWizard host)
        {
            UnInstall();
            FileInfo file = new FileInfo(m_InstallItem.LocalPath);
            // The full path is resolved first, so a relative destination still gives a directory
            // that can be created.
            String directory = Path.GetFullPath(this.m_Destination);
            directory = Path.GetDirectoryName(directory);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            file.CopyTo(this.m_Destination, true);
            return 0;
        }

        /// <summary>
        /// Deletes the destination file only when it exists, so calling this when nothing is
        /// installed still returns 0.
        /// </summary>
        internal override UInt32 UnInstall()
        {
            FileInfo driverIcon = new FileInfo(m_Destination);
            if (driverIcon.Exists)
            {
                driverIcon.Delete();
            }
            return 0;
        }

        /// <summary>
        /// Does nothing, which matches RepairSupported reporting false.
        /// </summary>
        internal override UInt32 Repair()
        {
            return 0;
        }

        #endregion InstallAdapter overrides
    }
}
