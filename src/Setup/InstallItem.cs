/*
 * Represents one unit of work in the installation. It holds the unit's name, version, download
 * size, package source and local copy path, plus mutable status, progress and a sorted string
 * property bag. An item is built either from explicit values or from a DownloadInfo returned by
 * the update service. The DownloadInfo path marks the item vital, reuses the name as the
 * description, and takes the URL as the package path. Every constructor runs the protected one,
 * which turns on MakeLocalCopy and CanChangePlatform. Adapter, State, StateData, LocalPath and
 * BytesLeftToDownload are assigned by other code during installation.
 */
#region

using System;
using System.Collections.Generic;
using Torvonix.Setup.Adapters;
using Torvonix.Setup.UpdateService;

#endregion

namespace Torvonix.Setup
{
    /// <summary>
    /// Class that represents any action within the installation process
    /// </summary>
    internal class InstallItem
    {
        private String m_Name;
        private String m_Description;
        private String m_Version;
        private double m_DownloadSize;
        /// <summary>
        /// Stays 0 until assigned, separate from the fixed total in m_DownloadSize.
        /// </summary>
        private double m_BytesToDownload;
        private String m_PackagePath;
        private String m_LocalPath;
        /// <summary>
        /// Protected so that subclasses can change the defaults set in the protected constructor.
        /// </summary>
        protected bool m_CanChangePlatform;
        protected bool m_CopyToStaggingFolder;
        private bool m_IsVital;
        private InstallStatus m_State;
        private object m_StateData;
        private SortedList<String, string> m_Properties;
        private InstallAdapter m_Adapter;

        /// <summary>
        /// Does not create m_Properties, so an item built only through this constructor has no
        /// property list until SetProperty creates one.
        /// </summary>
        protected InstallItem()
        {
            m_CopyToStaggingFolder = true;
            m_CanChangePlatform = true;
        }

        internal InstallItem(String name, String description, String version, double size, bool isVital) : this()
        {
            m_Name = name;
            m_Description = description;
            m_Version = version;
            m_DownloadSize = size;
            m_IsVital = isVital;

            m_Properties = new SortedList<string, string>();
        }

        /// <summary>
        /// For example, a DownloadInfo with Name "X" gives an item whose Name and Description are
        /// both "X", with IsVital true and Path set to its URL.
        /// </summary>
        internal InstallItem(DownloadInfo downloadInfo) : this(downloadInfo.Name, downloadInfo.Name, downloadInfo.Version, downloadInfo.Size, true)
        {
            m_PackagePath = downloadInfo.URL;
        }

        #region Properties

        /// <summary>
        /// Creates the list on first use and replaces any existing entry with the same name, so a
        /// repeated name keeps only the last value. A null name makes SortedList throw.
        /// </summary>
        public void SetProperty(String name, String value)
        {
            if (m_Properties == null)
            {
                m_Properties = new SortedList<String, string>();
            }

            if (m_Properties.ContainsKey(name))
            {
                m_Properties.Remove(name);
            }

            m_Properties.Add(name, value);
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes by callers alter the item. It can be null
        /// if the item came from the protected constructor and SetProperty was never called.
        /// </summary>
        public SortedList<String, string> Properties()
        {
            return m_Properties;
        }

        #endregion

        #region Public properties

        public bool MakeLocalCopy
        {
            get { return m_CopyToStaggingFolder; }
            internal set { m_CopyToStaggingFolder = value; }
        }

        public bool CanChangePlatform
        {
            get { return m_CanChangePlatform; }
            internal set { m_CanChangePlatform = value; }
        }

        public bool IsVital
        {
            get { return m_IsVital; }
        }

        public InstallAdapter Adapter
        {
            get { return m_Adapter; }
            set { m_Adapter = value; }
        }

        public String Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public String Description
        {
            get { return m_Description; }
        }

        public String Version
        {
            get { return m_Version; }
        }

        public string LocalPath
        {
            get { return m_LocalPath; }
            set { m_LocalPath = value; }
        }

        public string Path
        {
            get { return m_PackagePath; }
            set { m_PackagePath = value; }
        }

        public InstallStatus State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        public object StateData
        {
            get { return m_StateData; }
            set { m_StateData = value; }
        }

        /// <summary>
        /// The total download size given at construction. It has no setter; progress is tracked in
        /// BytesLeftToDownload instead.
        /// </summary>
        public double Size
        {
            get { return m_DownloadSize; }
        }

        public double BytesLeftToDownload
        {
            get { return m_BytesToDownload; }
            set { m_BytesToDownload = value; }
        }

        #endregion
    }
}
