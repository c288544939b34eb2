/*
 * Runs the install on a worker thread while the page shows each item's state. OnLoad lists Host's
 * installable items, with each row's Tag holding its item, and starts RunInstallation through a
 * delegate's BeginInvoke. RunInstallation chains download, signature check and install, stopping
 * at the first step that returns false, and builds native images on success. Each step moves items
 * through InstallStatus, and Fail decides per item whether a failure ends the run. The worker
 * touches controls only through Invoke: in SetState, in SetStatus and in the closing handler that
 * releases exclusivity and reports to Host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Torvonix.Setup.Adapters;
using Torvonix.Setup.MSI;
using Torvonix.Setup.Native;
using Torvonix.Setup.Localization;

namespace Torvonix.Setup
{
    /// <summary>
    /// Downloads, verifies, installs and optimises the installable items, off the UI thread.
    /// </summary>
    class Installation : WizardPage
    {
        /// <summary>
        /// The Torvonix files put in the native image cache after the install, and taken out of it
        /// by /clean.
        /// </summary>
        internal static readonly String[] _Assemblies = new String[] { Constants.TorvonixAssembly };

        /// <summary>
        /// Windows Installer's generic failure code, which InstallItems assumes until an install
        /// call returns.
        /// </summary>
        private const uint ERROR_INSTALL_FAILURE = 1603;

        /// <summary>
        /// Filled once in OnLoad and shared by every step; items carry their State and LocalPath
        /// from one step to the next.
        /// </summary>
        private InstallItem[] m_Items;

        public Installation()
            : base()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Localize();
            // All three buttons stay off while the worker runs; the end is reported through
            // Host.SetFinished.
            Host.EnableBack = false;
            Host.EnableNext = false;
            Host.EnableCancel = false;
            m_Items = Host.GetInstallableItems();
            foreach (InstallItem item in m_Items)
            {
                // Size is in KB, so 1536 shows as "1,536 KB" where the culture groups digits with
                // commas; column 3 holds the state text that SetState rewrites.
                ListViewItem row = new ListViewItem(new String[] { item.Description, item.Version, String.Format("{0:N0} KB", item.Size), item.State.ToString() });
                row.Tag = item;
                lvItems.Items.Add(row);
            }
            EventHandler ev = new EventHandler(delegate(Object sender, EventArgs args) { RunInstallation(); });
            // BeginInvoke runs the delegate on a thread-pool thread, so OnLoad returns and the
            // page paints while the installation proceeds.
            ev.BeginInvoke(this, EventArgs.Empty, null, null);
        }

        private void Localize()
        {
            Host.Title = PSResources.Resource.GetLiteral("Installation");
        }

        #region Installation steps

        private void RunInstallation()
        {
            bool succeeded = false;
            try
            {
                // && short-circuits: a false from downloading skips verifying and installing.
                succeeded = DownloadItems() && VerifyItems() && InstallItems();
                if (succeeded)
                {
                    Optimize();
                }
            }
            catch (Exception ex)
            {
                // An exception leaves succeeded false, so the failure branch below runs.
                Helper.DumpException(ex, false);
            }
            // Invoke blocks the worker until the UI thread has run this handler. Both branches
            // release exclusivity; only success saves the MSI properties first.
            Invoke(new EventHandler(delegate(Object sender, EventArgs args)
            {
                if (succeeded)
                {
                    Host.SaveMsiProperties();
                    Host.ReleaseExclusivity();
                    lblStatus.Text = PSResources.Resource.GetMessage("InstallationComplete");
                    Host.SetFinished(true);
                    if (Host.Automatic)
                        Host.StartTorvonix();
                }
                else
                {
                    Host.ReleaseExclusivity();
                    lblStatus.Text = Literals.InstallationFailedMessage;
                    Host.SetFinished(false);
                }
            }));
        }

        private bool DownloadItems()
        {
            SetStatus(Literals.DownloadingComponents);
            foreach (InstallItem item in m_Items)
            {
                // An item that already has a local file is not downloaded again.
                if (!String.IsNullOrEmpty(item.LocalPath))
                    continue;
                SetState(item, InstallStatus.Downloading);
                try
                {
                    item.LocalPath = Download(item);
                }
                catch (Exception)
                {
                    // An exception counts as a failed download, just as a null from Download does.
                    item.LocalPath = null;
                }
                // Fail marks the item Failed; a vital item stops the run, and any other is left
                // for the later steps to skip.
                if (item.LocalPath == null && !Fail(item))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fetches item.Path into the downloads folder. A downloaded archive stands for the file
        /// inside it, which is returned instead.
        /// </summary>
        private String Download(InstallItem item)
        {
            // The local name is the last segment of the URL's path: "/pkg/setup.zip" is saved as
            // setup.zip in the downloads folder.
            String destination = Path.Combine(Constants.GetImageDownloadsPath(), Path.GetFileName(new Uri(item.Path).LocalPath));
            bool completed = false;
            // Because -1/64 truncates to 0, the first progress message appears once 64 KB have
            // been read, and another at each further 64 KB.
            long shownKB = -1;
            Downloader downloader = new Downloader(item.Path, destination);
            downloader.DownloadProgress += delegate(Object sender, DownloadProgressEventArgs e)
            {
                // Size is in KB: an item of 2048 KB with 1,048,576 bytes read has 1,048,576 bytes
                // left.
                item.BytesLeftToDownload = item.Size * 1024 - e.BytesRead;
                long readKB = e.BytesRead / 1024;
                if (readKB / 64 != shownKB / 64)
                {
                    shownKB = readKB;
                    SetStatus(String.Format(Literals.DownloadingProgress, item.Description, readKB, item.Size));
                }
            };
            downloader.DownloadComplete += delegate(Object sender, EventArgs e) { completed = true; };
            downloader.ErrorHandler += delegate(Object sender, DownloadErrorEventArgs e) { };
            downloader.Start();
            // completed must already be set when Start returns; otherwise the download counts as
            // failed.
            if (!completed)
                return null;
            item.BytesLeftToDownload = 0;
            if (!Path.GetExtension(destination).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return destination;
            using (ZipArchive archive = ZipFile.OpenRead(destination))
            {
                // Only the first entry is extracted, over any file of the same name. An empty
                // archive throws here, which DownloadItems treats as a failed download.
                ZipArchiveEntry entry = archive.Entries[0];
                String file = Path.Combine(Path.GetDirectoryName(destination), entry.Name);
                entry.ExtractToFile(file, true);
                return file;
            }
        }

        private bool VerifyItems()
        {
            foreach (InstallItem item in m_Items)
            {
                // Failed items are skipped. So are files that Security.IsVerifiable turns down,
                // but those keep their state and are still installed.
                if (item.State == InstallStatus.Failed || !Security.IsVerifiable(item.LocalPath))
                    continue;
                SetState(item, InstallStatus.Verifying);
                if (!Security.VerifySignedFile(null, item.LocalPath, false, false) && !Fail(item))
                    return false;
            }
            return true;
        }

        private bool InstallItems()
        {
            // Exclusivity is requested on the UI thread through Invoke, and only once, because the
            // result is kept in Host.m_ExclusivityAquired.
            if (!Host.m_ExclusivityAquired)
            {
                Host.m_ExclusivityAquired = (bool)Invoke(new Func<bool>(delegate { return Host.AquireExclusivity(false); }));
                if (!Host.m_ExclusivityAquired)
                    return false;
            }
            SetStatus(Literals.InstallingPackages);
            String targetDir = Host.GetMSIProperty(Constants.PropertyNames.TargetDir, null);
            foreach (InstallItem item in m_Items)
            {
                if (item.State == InstallStatus.Failed)
                    continue;
                SetState(item, InstallStatus.Installing);
                SetStatus(String.Format(Literals._InstallingMessage, item.Description));
                // The item's properties become MSI properties before its package runs.
                if (item.Properties() != null)
                {
                    foreach (KeyValuePair<String, String> property in item.Properties())
                        Host.SetMSIProperty(property.Key, property.Value);
                }
                // An exception from either install path leaves this code in place, so the
                // exception counts as a failure.
                uint code = ERROR_INSTALL_FAILURE;
                try
                {
                    code = (item.Adapter != null) ? item.Adapter.Install(targetDir, Host) : InstallHelper.InstallPackage(item, targetDir, Host);
                }
                catch (Exception)
                {
                }
                // 3010 still counts as success below, but Host is told a reboot is due.
                if (code == Installer.ERROR_SUCCESS_REBOOT_REQUIRED)
                    Host.RebootRequired = true;
                if (!Installer.IsSuccessful(code))
                {
                    if (!Fail(item))
                        return false;
                    continue;
                }
                // The registry records the version now installed, not the one read at the start.
                if (item.Name == Constants._MSIName)
                    Host.SetMSIProperty(Constants.PropertyNames.Version, item.Version);
                SetState(item, InstallStatus.Installed);
            }
            return true;
        }

        private void Optimize()
        {
            SetStatus(Literals._OptimizingMessage);
            String targetDir = Host.GetMSIProperty(Constants.PropertyNames.TargetDir, null);
            // Only the product package, and only if it installed, shows Optimizing while native
            // images are made.
            InstallItem product = Array.Find(m_Items, delegate(InstallItem item) { return item.Name == Constants._MSIName && item.State == InstallStatus.Installed; });
            if (product != null)
                SetState(product, InstallStatus.Optimizing);
            foreach (String name in _Assemblies)
            {
                // A file left without a native image still runs, so a failure here is not the install's.
                try
                {
                    Helper.InstallAssembly(name, false, Host.Force32Bit, targetDir);
                }
                catch (Exception)
                {
                }
            }
            if (product != null)
                SetState(product, InstallStatus.Installed);
        }

        /// <summary>
        /// Marks the item failed; false when it is vital, which stops the installation.
        /// </summary>
        private bool Fail(InstallItem item)
        {
            SetState(item, InstallStatus.Failed);
            return !item.IsVital;
        }

        private void SetState(InstallItem item, InstallStatus state)
        {
            // The state changes on the worker before the row is redrawn, so later steps see it at
            // once.
            item.State = state;
            Invoke(new EventHandler(delegate(Object sender, EventArgs args)
            {
                foreach (ListViewItem row in lvItems.Items)
                {
                    // Rows are matched by reference to the item held in Tag.
                    if (row.Tag == item)
                        row.SubItems[3].Text = state.ToString();
                }
            }));
        }

        private void SetStatus(String text)
        {
            // Invoke waits for the UI thread, so status texts appear in the order they were set.
            Invoke(new EventHandler(delegate(Object sender, EventArgs args) { lblStatus.Text = text; }));
        }

        #endregion

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lvItems = new System.Windows.Forms.ListView();
            this.colDescription = new System.Windows.Forms.ColumnHeader();
            this.colVersion = new System.Windows.Forms.ColumnHeader();
            this.colSize = new System.Windows.Forms.ColumnHeader();
            this.colState = new System.Windows.Forms.ColumnHeader();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lvItems
            // 
            this.lvItems.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lvItems.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colDescription,
            this.colVersion,
            this.colSize,
            this.colState});
            this.lvItems.FullRowSelect = true;
            this.lvItems.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvItems.Location = new System.Drawing.Point(15, 20);
            this.lvItems.MultiSelect = false;
            this.lvItems.Name = "lvItems";
            this.lvItems.Size = new System.Drawing.Size(471, 240);
            this.lvItems.TabIndex = 0;
            this.lvItems.UseCompatibleStateImageBehavior = false;
            this.lvItems.View = System.Windows.Forms.View.Details;
            // 
            // colDescription
            // 
            this.colDescription.Text = "Component";
            this.colDescription.Width = 210;
            // 
            // colVersion
            // 
            this.colVersion.Text = "Version";
            this.colVersion.Width = 70;
            // 
            // colSize
            // 
            this.colSize.Text = "Size";
            this.colSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colSize.Width = 80;
            // 
            // colState
            // 
            this.colState.Text = "State";
            this.colState.Width = 90;
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Location = new System.Drawing.Point(15, 270);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(471, 40);
            this.lblStatus.TabIndex = 1;
            // 
            // Installation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lvItems);
            this.Controls.Add(this.lblStatus);
            this.Name = "Installation";
            this.Size = new System.Drawing.Size(501, 332);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView lvItems;
        private System.Windows.Forms.ColumnHeader colDescription;
        private System.Windows.Forms.ColumnHeader colVersion;
        private System.Windows.Forms.ColumnHeader colSize;
        private System.Windows.Forms.ColumnHeader colState;
        private System.Windows.Forms.Label lblStatus;
    }
}
