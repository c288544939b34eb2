/*
 * Drives a Windows Forms setup wizard. Once shown, it checks for administrator rights and takes a
 * named mutex so that only one setup runs at a time. It then either builds the package list from a
 * local image folder or asks a web update service, on a background thread, what to download.
 * Results come back to the UI thread through Invoke, fill a sorted list of install items keyed by
 * install order, and lead to the EULA page. Pages are swapped into one host area by type, and a
 * stack of page types drives Back. MSI properties and installation options are shared state that
 * pages read and write through this form, and properties can be loaded from and saved to a
 * registry key under HKLM.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;

using Torvonix.Setup.Native;
using Torvonix.Setup.Localization;
using Torvonix.Setup.UpdateService;
using Torvonix.Configuration;
using Torvonix.Dal.Common;
using Torvonix.Setup.Adapters;
using Torvonix.Common.Windows;

namespace Torvonix.Setup
{
    /// <summary>
    /// Each page gets this form as its Host; the internal members are what the form offers pages
    /// for navigation, button state, options and finishing.
    /// </summary>
    internal class SetupWizard : Form
    {
        #region VARIABLES
        #region CONSTANTS
        private const string _VersionNumber = "5.54";
        /// <summary>
        /// Company name, a directory separator and a fixed folder name. For example, with
        /// CompanyName X this gives X followed by the separator and that folder.
        /// BootstrapInstallation combines it with the program files folder to form TARGETDIR.
        /// </summary>
        internal readonly static string _DefaultSubDirectory = String.Format("{0}{1}{2}", Application.CompanyName, Path.DirectorySeparatorChar, "Torvonix desktop");
        /// <summary>
        /// Name of the mutex taken in AquireExclusivity; a second setup asking for the same name
        /// has to wait or ask the user.
        /// </summary>
        private const string _TorvonixMutex = "PPD-Mx";
        #endregion

        /// <summary>
        /// Created only after the mutex is acquired, and used by ReleaseExclusivity to serialize
        /// the release.
        /// </summary>
        private object _Lock;
        /// <summary>
        /// Mutex handle; set to null when the user picks Ignore, which turns ReleaseExclusivity
        /// into a no-op.
        /// </summary>
        private Mutex m_SingletoneContext;
        /// <summary>
        /// Flags shared with the pages, such as autoStart, SSCE and dnldDB. Values are plain
        /// objects and are read through Helper.ToBoolean where a flag is expected.
        /// </summary>
        private SortedList<string, object> m_InstallationOptions;
        /// <summary>
        /// MSI properties by name. Values are stored as strings (possibly null) and become the
        /// KEY="value" list built by GetMsiCommandLine.
        /// </summary>
        private SortedList<string, object> m_Properties;
        /// <summary>
        /// Types of pages left by forward navigation, popped by Back. Holding types rather than
        /// instances means a revisited page is built fresh.
        /// </summary>
        private Stack<Type> m_Pages;
        private UpdateInfo         m_UpdateInfo;
        /// <summary>
        /// Items to install, keyed by position. Key 1 is the framework when needed, then the main
        /// package, then SSCE and database items added as Count+1, so the SortedList yields them in
        /// install order.
        /// </summary>
        private SortedList<int, InstallItem> m_Installables;

        /// <summary>
        /// Folder of a local installation image; only read when m_SkipDownload is true.
        /// </summary>
        internal string            m_ImagePath;
        /// <summary>
        /// When true, no web lookup is made and every package must be found in m_ImagePath.
        /// </summary>
        internal bool              m_SkipDownload;
        private bool               m_IsFrameworkInstalled;
        private bool               m_Force32Bit;
        private bool               m_AutomaticMode;
        private bool               m_SkipConfiguration;
        private bool               m_RebootRequired;
        /// <summary>
        /// Result of AquireExclusivity; it is also true when the user chose Ignore without getting
        /// the mutex.
        /// </summary>
        internal bool              m_ExclusivityAquired;
        /// <summary>
        /// Set by CheckPreviousVersionExists after the update lookup. When false, database download
        /// is requested and IsFirstInstall reports true.
        /// </summary>
        private bool               m_SettingsFound;

        private ConnectionProfile  m_Profile;
        private bool               m_IsInstallationComplete;
        /// <summary>
        /// Makes the next Next click act as Cancel; each error or notice path in the bootstrap and
        /// update handlers sets it before SetFinished.
        /// </summary>
        private bool               m_CloseOnNextClick;
        private String m_WindowTitle;
        #endregion
        #region CONSTRUCTOR
        internal SetupWizard()
        {
            InitializeComponent();
            m_Properties = new SortedList<string, object>();
            m_InstallationOptions = new SortedList<string, object>();
            m_Pages = new Stack<Type>(3);
            m_Installables = new SortedList<int, InstallItem>();
        }

        /// <summary>
        /// Startup work runs here, not in the constructor, so the window handle exists before
        /// BootstrapInstallation and its background callbacks use Invoke. PSResources is
        /// initialized for the current culture before Localize reads texts from it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            PSResources.Initialize(System.Globalization.CultureInfo.CurrentCulture);
            Localize();
            lblInformation.Font = UIPreferences.HeaderTextFont;
            lblHeader.Font = UIPreferences.HeaderTextFont;
            lblHeader.Text = String.Empty;
            BootstrapInstallation();
        }
        #endregion
        #region PROPERTIES
        #region MANAGED


        internal UpdateInfo UpdateInfo { get { return m_UpdateInfo; } }

        /// <summary>
        /// Write-only. A new value sets the caption to the application title with the value in
        /// brackets, e.g. "Download" gives "&lt;title&gt; [Download]". An unchanged value returns
        /// early, and the caption is set through Invoke so callers off the UI thread can use it.
        /// </summary>
        internal String Title
        {
            set
            {
                if (value.Equals(m_WindowTitle, StringComparison.Ordinal))
                    return;
                m_WindowTitle = value;
                Invoke(new EventHandler(delegate(Object e, EventArgs s)
                    {
                        Text = String.Format("{0} [{1}]", Literals._ApplicationTitle, value);
                    }));
               
            }
        }

        /// <summary>
        /// True when the framework check found no framework, so the framework package has to be
        /// installed.
        /// </summary>
        internal bool InstallFramework { get { return !m_IsFrameworkInstalled; } }

        internal bool IsFirstInstall { get { return !m_SettingsFound; } }

        internal ConnectionProfile Profile
        {
            get
            {
                return m_Profile;
            }
            set
            {
                m_Profile = value;
            }
        }

        /// <summary>
        /// Reads the SSCE option, which the update lookup sets to true when SSCE is not already
        /// installed; it is null until set.
        /// </summary>
        internal bool InstallSSCE { get { return (Helper.ToBoolean(GetInstallationOption("SSCE"))); } }

        /// <summary>
        /// Turning automatic mode on also sets autoStart; turning it off leaves autoStart as it
        /// was.
        /// </summary>
        internal bool Automatic
        {
            get { return m_AutomaticMode; }
            set
            {
                m_AutomaticMode = value;
                if (value)
                    SetInstallationOption("autoStart", true);
            }
        }
        internal bool SkipConfiguration
        {
            get { return m_SkipConfiguration; }
            set { m_SkipConfiguration = value; }
        }
        /// <summary>
        /// A reboot overrides automatic mode: setting this true clears both autoStart and
        /// m_AutomaticMode, while setting it false restores neither.
        /// </summary>
        internal bool RebootRequired
        {
            get { return m_RebootRequired; }
            set
            {
                m_RebootRequired = value;
                if (value)
                {
                    SetInstallationOption("autoStart", false);
                    m_AutomaticMode = false;
                }
            }
        }
        internal bool Force32Bit
        {
            get { return m_Force32Bit; }
            set { m_Force32Bit = value; }
        }
        #endregion
        #region MSI
        /// <summary>
        /// Joins every property in key order as KEY="value" with a space after each, doubling inner
        /// quotes and writing null as empty quotes. Example: A=1 and B=x"y give A="1" B="x""y" once
        /// the trailing space is cut off. An empty list returns an empty string.
        /// </summary>
        internal String GetMsiCommandLine()
        {
            String strMSI = String.Empty;
            foreach (String key in m_Properties.Keys)
            {
                String value = (String)m_Properties[key];
                strMSI += key + "=\"" + (value ?? String.Empty).Replace("\"", "\"\"") + "\" ";
            }
            if (strMSI.Length > 1)
                strMSI = strMSI.Substring(0, strMSI.Length - 1);
            return strMSI;
        }
        /// <summary>
        /// Splits at the first '=' only, so "A=b=c" stores key A with value b=c; an argument
        /// without '=' is ignored.
        /// </summary>
        internal void AddPropertyFromArg(String arg)
        {
            Int32 index = arg.IndexOf('=');
            if (index != -1)
            {
                String key = arg.Substring(0, index);
                String val = arg.Substring(index + 1, (arg.Length - index) - 1);
                SetMSIProperty(key, val);
            }
        }

        /// <summary>
        /// Adds the name or overwrites it; a null value is kept and later rendered as empty quotes.
        /// </summary>
        internal void SetMSIProperty(String property, String value)
        {
            if (!m_Properties.ContainsKey(property))
                m_Properties.Add(property, null);
            m_Properties[property] = value;
        }

        /// <summary>
        /// Looks only at the in-memory list, never the registry; unknown names give null.
        /// </summary>
        internal String GetMSIProperty(String property)
        {
            if (!m_Properties.ContainsKey(property))
                return null;
            return (String)m_Properties[property];
        }

        internal String GetMSIProperty(String property, String defaultValue)
        {
            return GetMSIProperty(property, defaultValue, false);
        }

        /// <summary>
        /// Uses the cached value unless forceRegRead is set or the name is unknown. Otherwise it
        /// reads the named value under the Install key in HKLM, falling back to defaultValue when
        /// the key or value is missing. Example: GetMSIProperty("Version", d, true) always reads
        /// the registry and, with a non-null d, caches what it got.
        /// </summary>
        internal String GetMSIProperty(String property, String defaultValue, bool forceRegRead)
        {
            String value;
            if (m_Properties.ContainsKey(property) && !forceRegRead)
            {
                value = (String)m_Properties[property];
            }
            else
            {
                String subKey = String.Format("{0}{1}", @"SOFTWARE\Torvonix Ltd\", "Install");
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, false))
                {
                    if (k == null)
                        value = defaultValue;
                    else
                        value = (String)k.GetValue(property, defaultValue);
                }
            }
            if (defaultValue != null)
            {
                //if default value is not null the caller will always get a value back.
                //so simulate this if its not present when we read it.
                m_Properties[property] = value;
            }
            return value;
        }

        /// <summary>
        /// Writes every cached property as a string value under the same HKLM key that
        /// GetMSIProperty reads, creating the key if needed. This needs the administrator rights
        /// that BootstrapInstallation checks before anything else.
        /// </summary>
        internal void SaveMsiProperties()
        {
            String subKey = String.Format("{0}{1}", @"SOFTWARE\Torvonix Ltd\", "Install");
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKey))
            {
                if (k != null)
                    foreach (String property in m_Properties.Keys)
                    {
                        String value = (String)m_Properties[property];
                        k.SetValue(property, value);
                    }
            }
        }
        #endregion
        #endregion
        #region METHODS
        #region PRIVATE
        #region Common && Windows
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a header panel with logo and a hidden header label, a hidden language
        /// box, the three buttons, the status label, and a placeholder WizardPage that LoadPage
        /// later replaces in the same bounds.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SetupWizard));
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.pbLogo = new System.Windows.Forms.PictureBox();
            this.lblHeader = new System.Windows.Forms.Label();
            this.languageBox = new System.Windows.Forms.ComboBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.backButton = new System.Windows.Forms.Button();
            this.nextButton = new System.Windows.Forms.Button();
            this.lblInformation = new System.Windows.Forms.Label();
            this.TLHeader = new System.Windows.Forms.TableLayoutPanel();
            this.wizardPage = new Torvonix.Setup.WizardPage();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
            this.TLHeader.SuspendLayout();
            this.SuspendLayout();
            			// 
			// pnlHeader
			// 
			this.pnlHeader.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.pnlHeader.Controls.Add(this.TLHeader);
			this.pnlHeader.Location = new System.Drawing.Point(0, 1);
			this.pnlHeader.Name = "pnlHeader";
			this.pnlHeader.Size = new System.Drawing.Size(500, 46);
			this.pnlHeader.TabIndex = 0;
			// 
			// TLHeader
			// 
			this.TLHeader.ColumnCount = 2;
			this.TLHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.TLHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.TLHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.TLHeader.Controls.Add(this.pbLogo, 1, 0);
			this.TLHeader.Controls.Add(this.lblHeader, 0, 0);
			this.TLHeader.Dock = System.Windows.Forms.DockStyle.Fill;
			this.TLHeader.Location = new System.Drawing.Point(0, 0);
			this.TLHeader.Name = "TLHeader";
			this.TLHeader.RowCount = 2;
			this.TLHeader.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.TLHeader.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
			this.TLHeader.Size = new System.Drawing.Size(500, 46);
			this.TLHeader.TabIndex = 0;
			// 
			// pbLogo
			// 
			this.pbLogo.Image =  global::Torvonix.Setup.Properties.Resources.Dalvetro;
            this.pbLogo.Location = new System.Drawing.Point(376, 3);
			this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(121, 40);
			this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pbLogo.TabIndex = 0;
			this.pbLogo.TabStop = false;
			// 
			// lblHeader
			// 
			this.lblHeader.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.lblHeader.AutoEllipsis = true;
			this.lblHeader.AutoSize = true;
			this.lblHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.lblHeader.Location = new System.Drawing.Point(3, 14);
			this.lblHeader.Name = "lblHeader";
			this.lblHeader.Size = new System.Drawing.Size(13, 17);
			this.lblHeader.TabIndex = 1;
			this.lblHeader.Text = "-";
			this.lblHeader.Visible = false;
			// 
			// languageBox
			// 
			this.languageBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.languageBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.languageBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.languageBox.Items.AddRange(new object[] {
            "English",
            "Spanish",
            "French",
            "German",
            "Arabic"});
			this.languageBox.Location = new System.Drawing.Point(4, 390);
			this.languageBox.Name = "languageBox";
			this.languageBox.Size = new System.Drawing.Size(140, 21);
			this.languageBox.TabIndex = 1;
			this.languageBox.Visible = false;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.CausesValidation = false;
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(422, 390);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.Click += new System.EventHandler(cancelButton_Click);
			// 
			// backButton
			// 
			this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.backButton.CausesValidation = false;
			this.backButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.backButton.Location = new System.Drawing.Point(261, 390);
			this.backButton.Name = "backButton";
			this.backButton.Size = new System.Drawing.Size(75, 23);
			this.backButton.TabIndex = 2;
			this.backButton.Text = "< &Previous";
			this.backButton.Click += new System.EventHandler(backButton_Click);
			// 
			// nextButton
			// 
			this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.nextButton.CausesValidation = false;
			this.nextButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.nextButton.Location = new System.Drawing.Point(341, 390);
			this.nextButton.Name = "nextButton";
			this.nextButton.Size = new System.Drawing.Size(75, 23);
			this.nextButton.TabIndex = 3;
			this.nextButton.Text = "&Next >";
			this.nextButton.Click += new System.EventHandler(nextButton_Click);
			// 
			// lblInformation
			// 
			this.lblInformation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.lblInformation.AutoEllipsis = true;
			this.lblInformation.BackColor = System.Drawing.Color.WhiteSmoke;
			this.lblInformation.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.lblInformation.Location = new System.Drawing.Point(27, 191);
			this.lblInformation.Name = "lblInformation";
			this.lblInformation.Size = new System.Drawing.Size(439, 51);
			this.lblInformation.TabIndex = 5;
			this.lblInformation.Text = "-";
			// 
			// wizardPage
			// 
			this.wizardPage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.wizardPage.BackColor = System.Drawing.Color.WhiteSmoke;
			this.wizardPage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.wizardPage.Host = null;
			this.wizardPage.Location = new System.Drawing.Point(-1, 46);
			this.wizardPage.Name = "wizardPage";
			this.wizardPage.Size = new System.Drawing.Size(501, 335);
			this.wizardPage.TabIndex = 0;
			// 
			// SetupWizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(499, 417);
			this.Controls.Add(this.lblInformation);
			this.Controls.Add(this.wizardPage);
			this.Controls.Add(this.languageBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.backButton);
			this.Controls.Add(this.nextButton);
			this.Controls.Add(this.pnlHeader);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "SetupWizard";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.pnlHeader.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
			this.TLHeader.ResumeLayout(false);
			this.TLHeader.PerformLayout();
			this.ResumeLayout(false);

        }
        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.ComboBox languageBox;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button backButton;
        private System.Windows.Forms.Button nextButton;
        private WizardPage wizardPage;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel TLHeader;
        private System.Windows.Forms.PictureBox pbLogo;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.Label lblInformation;

        /// <summary>
        /// Sets the caption and button texts from the localized resources; the Title setter later
        /// appends page text to the same application title.
        /// </summary>
        private void Localize()
        {
            Text = Literals._ApplicationTitle;
            pbLogo.Image = PSResources.ApplicationImage;
            backButton.Text = PSResources.Resource.GetButtonText("Previous");
            nextButton.Text = PSResources.Resource.GetButtonText("Next");
            cancelButton.Text = PSResources.Resource.GetButtonText("Cancel");
        }
        private String GetCurrentLocaleName()
        {
            return System.Globalization.CultureInfo.CurrentCulture.Name;
        }
        /// <summary>
        /// Runs on the UI thread from OnShown, and the order matters. The administrator check comes
        /// first and can end the wizard, then the mutex, then the framework check and default
        /// TARGETDIR. Only after that is the package source chosen: local image or web lookup.
        /// </summary>
        private void BootstrapInstallation()
        {
            EnableBack = false;
            EnableNext = false;
            lblInformation.Visible = true;
            lblInformation.Image = Torvonix.Setup.Properties.Resources.Spinner;
            lblInformation.Text = Helper.PadString(PSResources.Resource.GetMessage("Inspecting"), 5);
            bool SecurityCheck = true;
            if (!Security.IsAdministrator)
            {
                SecurityCheck = false;
                lblInformation.Text = Helper.PadString(PSResources.Resource.GetMessage("AdminWarning"), 5);
            }
            // Without administrator rights the wizard stops with a warning; SetFinished turns Next
            // into Finish.
            if (!SecurityCheck)
            {
                m_CloseOnNextClick = true;
                lblInformation.Image = Torvonix.Setup.Properties.Resources.Warning;
                SetFinished(false);
                return;
            }

            // With SkipConfiguration set, a held mutex is not reported and setup continues without
            // it; otherwise failing to get it closes the form.
            m_ExclusivityAquired = AquireExclusivity(m_SkipConfiguration);
            if (!m_ExclusivityAquired && !m_SkipConfiguration)
            {
                Close();
                return;
            }

            try
            {
                // An InvalidCastException from the check is taken as a broken framework: it is
                // treated as absent and InstallHelper.RemoveFramework is called.
                m_IsFrameworkInstalled = Helper.IsFrameworkInstalled();
            }
            catch (InvalidCastException)
            {
                //tell the installer to remove .net
                m_IsFrameworkInstalled = false;
                InstallHelper.RemoveFramework();
            }
            // Defaults for every run: auto start on, and TARGETDIR set to the program files folder
            // plus _DefaultSubDirectory, replacing any TARGETDIR already in the list.
            SetInstallationOption("autoStart", true);
            SetMSIProperty("TARGETDIR", Path.Combine(Helper.GetProgramFilesDirectory(), _DefaultSubDirectory));
            // Offline mode: the package list comes from the image folder and the wizard goes
            // straight to the EULA page with no network check.
            if (m_SkipDownload)
            {
                m_UpdateInfo = CreateUpdateInfo(m_ImagePath);
                lblInformation.Visible = false;
                NavigateToPage(typeof(EULA));
            }
            else
            {
                
                String NetMsg =  NetworkUtils._ConnectionError;
                Boolean connectedToNet = false;
                // The connectivity test and the service call run on a thread-pool thread through
                // BeginInvoke, so the form stays responsive; each UI change made from there goes
                // through Invoke.
                EventHandler ev = new EventHandler(delegate(Object e, EventArgs s)
                {
                    //check for internet connection first
                    try
                    {
                        // If the check with the flag true fails, it is tried again with the flag
                        // false. An exception from either skips the rest, and its message, or the
                        // network failure text for WebException, is shown.
                        connectedToNet = NetworkUtils.IsWebAccessible(true, null);
                        if (!connectedToNet)
                        {
                            connectedToNet = NetworkUtils.IsWebAccessible(false, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        connectedToNet = false;
                        if (ex is WebException)
                            NetMsg = NetworkUtils.CreateNetworkFailureMessage(ex as WebException);
                        else
                            NetMsg = ex.Message;
                    }
                    if (!connectedToNet)
                        Invoke(new EventHandler(delegate(Object sender, EventArgs args)
                            {
                                m_CloseOnNextClick = true;
                                lblInformation.Text = Helper.PadString(NetMsg, 5);
                                lblInformation.Image = Torvonix.Setup.Properties.Resources.Error;
                                SetFinished(false);
                            }));
                    else
                    {
                        // Sends the locale, the installed version read fresh from the registry and
                        // the beta flag; the answer arrives in updateWS_FindUpdateCompleted.
                        Boolean acceptBetaBuilds = Helper.IsBetaBuildsEnabled();
                        String localTorvonixVersion = GetMSIProperty("Version", SettingsConstants._TorvonixVersion, true);

                        Update downloader = new Update();
                        downloader.Url = @"https://updates.example/ECommerce-WS/Admin/Update.asmx";
                        downloader.FindUpdateCompleted += new FindUpdateCompletedEventHandler(updateWS_FindUpdateCompleted);
                        String locale = GetCurrentLocaleName();
                        downloader.FindUpdateAsync(locale, localTorvonixVersion, acceptBetaBuilds, false);
                    }
                });
                ev.BeginInvoke(this, EventArgs.Empty, null, null);
            }
        }
        /// <summary>
        /// Handles the service answer. m_Installables is cleared first so keys 1 and 2 can be added
        /// again, since SortedList.Add throws on an existing key.
        /// </summary>
        private void updateWS_FindUpdateCompleted(Object sender, FindUpdateCompletedEventArgs e)
        {
            
            m_Installables.Clear();
            // A failed call stops the wizard with the error text, using the network failure
            // message for WebException.
            if (e.Error != null)
            {
                String message = e.Error.Message;
                if (e.Error is WebException)
                    message = NetworkUtils.CreateNetworkFailureMessage(e.Error as WebException);
                Invoke(new EventHandler(delegate(Object s, EventArgs ex)
                    {
                        m_CloseOnNextClick = true;
                        lblInformation.Text = Helper.PadString(message, 5);
                        lblInformation.Image = Torvonix.Setup.Properties.Resources.Error;
                        SetFinished(false);
                    }));
            }
            else
            {
                // A null result means nothing newer is offered. A non-null result still counts as
                // current when the program is found in the registry's TARGETDIR and its version is
                // at least the offered one. For example, local 5.54 against offered 5.53 compares
                // as 1, so nothing is installed.
                bool isCurrentVersion = e.Result == null;

                if (!isCurrentVersion)
                {
                    String target = GetMSIProperty("TARGETDIR", null, true);
                    String locVersion = Helper.GetTorvonixVersion();
                    if (!String.IsNullOrEmpty(locVersion) && InstallHelper.IsTorvonixInstalled(target))
                    {
                        isCurrentVersion = new Version(locVersion).CompareTo(new Version(e.Result.TorvonixDownload.Version)) >= 0;
                    }
                }
                if (isCurrentVersion)
                {
                    Invoke(new EventHandler(delegate(Object e1, EventArgs s)
                    {
                        m_CloseOnNextClick = true;
                        lblInformation.Image = Torvonix.Setup.Properties.Resources.Information;
                        lblInformation.Text = PSResources.Resource.GetMessage("SystemUptoDate");
                        // PadLeft to Length+4 adds four leading spaces to the message.
                        lblInformation.Text = lblInformation.Text.PadLeft(lblInformation.Text.Length + 4, ' ');
                        SetFinished(false);
                    }));
                }
                else
                {
                    m_UpdateInfo = e.Result;
                    // The framework goes in at key 1 only when it is missing, so the main package
                    // lands at key 2, or at key 1 without the framework.
                    if (!m_IsFrameworkInstalled)
                    {
                        InstallItem item = new InstallItem(e.Result.FrameworkDownload);
                        item.SetProperty("FxVersion", e.Result.FrameworkDownload.Version);
                        item.Name = "JalraRen.msi";
                        m_Installables.Add(1, item);
                    }
                    InstallItem itemPP = new InstallItem(e.Result.TorvonixDownload);
                    itemPP.Name = "Torvonix.msi";
                    m_Installables.Add(m_Installables.Count + 1, itemPP);

                    // The SSCE and database download options set here are read later by
                    // GetInstallableItems.
                    m_SettingsFound = Helper.CheckPreviousVersionExists(m_UpdateInfo.TorvonixDownload.Version);
                    if (!ConnectionProfile.IsSSCEInstalled())
                        SetInstallationOption("SSCE", true);
                    if (m_SettingsFound == false)
                        {
                            SetInstallationOption("dnldDB", true);
                        }
                    // The form may have been closed while the lookup ran, and Invoke on a disposed
                    // form throws, so the handler stops here.
                    if (IsDisposed)
                    {
                        return;
                    }
                    Invoke(new EventHandler(delegate(Object ex, EventArgs s)
                    {
                        lblInformation.Image = null;
                        NavigateToPage(typeof(EULA));
                    }));
                }
            }
        }
        /// <summary>
        /// Registered on ApplicationExit once the mutex is owned. It releases and closes the mutex
        /// under _Lock, and any exception from that is swallowed.
        /// </summary>
        internal void ReleaseExclusivity()
        {
            if (m_SingletoneContext == null)
                return;

            try
            {
                Monitor.Enter(_Lock);
                try
                {
                    m_SingletoneContext.ReleaseMutex();
                    m_SingletoneContext.Close();
                }
                finally
                {
                    Monitor.Exit(_Lock);
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls the named mutex in rounds of up to six attempts. On success it registers the
        /// release for application exit and returns true. On failure it returns false at once when
        /// ignoreIfLocked is set; otherwise it asks the user to Abort, Retry or Ignore.
        /// </summary>
        internal bool AquireExclusivity(bool ignoreIfLocked)
        {
            BringToFront();
            m_SingletoneContext = new Mutex(false, _TorvonixMutex);
            DialogResult result;
            do
            {
                // retries counts attempts: after the sixth failed WaitOne the round ends, having
                // paused one second after each of the first five, about five seconds in all.
                int retries = 0;
                bool acquired = false;
                Object ob = new Object();
                while (!acquired)
                {
                    retries++;
                    try
                    {
                        // A zero timeout makes this a poll. An AbandonedMutexException leaves
                        // acquired false, so that attempt counts as failed and is retried.
                        acquired = m_SingletoneContext.WaitOne(TimeSpan.Zero, false);
                    }
                    catch (AbandonedMutexException) { }
                    if (acquired || retries > 5)
                        break;
                    // Waits on a local object that nothing pulses, so this is simply a one-second
                    // pause.
                    lock (ob)
                    {
                        try
                        {
                            Monitor.Wait(ob, 1000);
                        }
                        catch { }
                    }
                }
                if (acquired)
                {
                    // The release handler is only registered when the mutex is actually owned.
                    _Lock = new Object();
                    EventHandler ev = new EventHandler((Object e, EventArgs s) => { ReleaseExclusivity(); });
                    Application.ApplicationExit += ev;
                    return true;
                }

                if (ignoreIfLocked)
                    return false;

                // Abort returns false, Retry starts a fresh round of six attempts, and Ignore
                // leaves the loop.
                result = MessageBox.Show(this, "Torvonix desktop is running. Please close it then click Retry, or Abort to cancel. Clicking Ignore is not normally recommended except when advised to do so.", Literals._ApplicationTitle, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
                if (result == DialogResult.Abort)
                    return false;

            } while (result == DialogResult.Retry);

            // Ignore: setup continues without the mutex; null makes ReleaseExclusivity return
            // immediately, and the caller sees true.
            m_SingletoneContext = null;
            return true;

        }
        #endregion
        #region INSTALLABLES
        /// <summary>
        /// Appends optional SSCE installers and the database file after the packages chosen by the
        /// lookup or CreateUpdateInfo, then returns everything in key order. Each added item gets
        /// its adapter, and the database also sets m_Profile.
        /// </summary>
        internal InstallItem[] GetInstallableItems()
        {
            #region SSCE
            InstallItem extraItem= null;
            if (InstallSSCE && !ConnectionProfile.IsSSCEInstalled())
            {
                extraItem = new InstallItem(SSCEAdapter.InstallerNameX86, "SQL Server Compact Edition x86", "3.5", 2363, false);
                extraItem.MakeLocalCopy = false;
                extraItem.CanChangePlatform = false;
                // In offline mode an installer missing from the image folder is dropped rather
                // than downloaded.
                if (m_SkipDownload)
                {
                    String tmpPath = String.Format("{0}{1}{2}", m_ImagePath, Path.DirectorySeparatorChar, SSCEAdapter.InstallerNameX86);
                    if (File.Exists(tmpPath))
                        extraItem.LocalPath = tmpPath;
                    else
                        extraItem = null;
                }
                else
                {
                    extraItem.Path = String.Format("{0}/{1}", SSCEAdapter.DownloadPath, extraItem.Name);
                }
                if (extraItem != null)
                {
                    m_Installables.Add(m_Installables.Count + 1, extraItem);
                    extraItem.Adapter = new SSCEAdapter(extraItem, false);
                }
                

                // On 64-bit systems the x64 installer is listed after the x86 one, so both are
                // included, x86 first.
                if (Processor.IsX64())
                {
                    extraItem = new InstallItem(SSCEAdapter.InstallerName, "SQL Server Compact Edition",  "3.5", 2646, false);
                    extraItem.MakeLocalCopy = false;
                    extraItem.CanChangePlatform = false;
                    if (m_SkipDownload)
                    {
                        String tmpPath = String.Format("{0}{1}{2}", m_ImagePath, Path.DirectorySeparatorChar, SSCEAdapter.InstallerName);
                        if (File.Exists(tmpPath))
                            extraItem.LocalPath = tmpPath;
                        else
                            extraItem = null;
                    }
                    else
                    {
                        extraItem.Path = String.Format("{0}/{1}", SSCEAdapter.DownloadPath, extraItem.Name);
                    }
                    if (extraItem != null)
                    {
                        m_Installables.Add(m_Installables.Count + 1, extraItem);
                        extraItem.Adapter = new SSCEAdapter(extraItem, true);
                    }
                }
                #endregion
            }

            // The database is added only when SSCE is supported and dnldDB was set, which happens
            // when no previous settings were found.
            if (ConnectionProfile.IsSSCESupported() && Helper.ToBoolean(GetInstallationOption("dnldDB")))
            {
                InstallItem fileItem = new InstallItem("Torvonix.sdf", "Database", "1.0", 4000, false);
                //set the default download path
                fileItem.Path = Constants._SSCEDBPath;
                // Server data for the database replaces the default item, including its download
                // path.
                if (m_UpdateInfo != null && m_UpdateInfo.Database != null)
                    fileItem = new InstallItem(m_UpdateInfo.Database);

                if (m_SkipDownload)
                {
                    String tmpPath = String.Format("{0}{1}{2}", m_ImagePath, Path.DirectorySeparatorChar, "Torvonix.sdf");
                    if (File.Exists(tmpPath))
                        fileItem.LocalPath = tmpPath;
                    else
                        fileItem = null;
                }
                if (fileItem != null)
                {
                    // Adding the database also switches the connection profile to SQL Server CE at
                    // that file, and SetFinished saves that profile.
                    String dbPath = GetSSCEDatabasePath();
                    fileItem.Adapter = new SimpleInstallAdapter(fileItem, dbPath);
                    m_Installables.Add(m_Installables.Count + 1, fileItem);
                    String ds = String.Format("Data Source={0}", dbPath);
                    m_Profile = new ConnectionProfile(ds, ConnectionProfile.SqlServerCeProvider, Torvonix.Dal.Common.DatabaseType.SQLServerCe);
                }
            }
            // Values are copied in key order, so callers get the install sequence.
            InstallItem[] items = new InstallItem[m_Installables.Count];
            m_Installables.Values.CopyTo(items, 0);
            return items;
        }

        /// <summary>
        /// On OS major version 6 or later the base is a fixed folder on drive C, otherwise the
        /// common application data folder; company, product and file name follow. Example: base B,
        /// company X, product Y gives B\X\Y\Torvonix.sdf.
        /// </summary>
        internal static String GetSSCEDatabasePath()
        {
            StringBuilder dbPath = new StringBuilder();
            if (Environment.OSVersion.Version.Major >= 6)
                dbPath.Append(@"C:\Torvonix\Data");
            else
                dbPath.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            dbPath.Append(Path.DirectorySeparatorChar);
            dbPath.Append(Application.CompanyName);
            dbPath.Append(Path.DirectorySeparatorChar);
            dbPath.Append(Application.ProductName);
            dbPath.Append(Path.DirectorySeparatorChar);
            dbPath.Append("Torvonix.sdf");
            return dbPath.ToString();
        }

        #endregion

        #region INSTALLATION
        
        /// <summary>
        /// Replaces any existing value; removing first keeps the key unique in the SortedList.
        /// </summary>
        internal void SetInstallationOption(String key, object value)
        {
            if (m_InstallationOptions.ContainsKey(key))
                m_InstallationOptions.Remove(key);
            m_InstallationOptions.Add(key, value);
        }

        internal object GetInstallationOption(String key)
        {
            if (!m_InstallationOptions.ContainsKey(key))
                return null;
            return m_InstallationOptions[key];
        }
        #endregion

        #region WIZARD UI
        /// <summary>
        /// Loads a new <see cref="WizardPage"/> into the host and disposes the
        /// old one. Each new page has the exact dimensions of the old one.
        /// </summary>
        /// <param name="page">The page to load instead of the current one.</param>
        private void LoadPage(WizardPage page)
        {
            // The new page takes the old page's bounds. SetChildIndex 0 puts it at the top of the
            // z-order, above lblInformation, which shares that area and was added first, so the
            // status label is covered once a real page loads.
            Point loc = wizardPage.Location;
            Size size = wizardPage.Size;
            Controls.Remove(wizardPage);
            wizardPage = page;
            wizardPage.Location = loc;
            wizardPage.Size = size;
            wizardPage.TabIndex = 0;
            wizardPage.TabStop = true;
            Controls.Add(wizardPage);
            Controls.SetChildIndex(wizardPage, 0);
        }
        /// <summary>
        /// Only types with a public parameterless constructor can be shown. The type of the page
        /// being left is pushed first, the designer's placeholder included on the first call, so
        /// Back can rebuild it.
        /// </summary>
        internal void NavigateToPage(Type type)
        {
            if (wizardPage != null)
            {
                m_Pages.Push(wizardPage.GetType());
            }
            // Load the page using the Type and the invoke mechanism.
            ConstructorInfo cons = type.GetConstructor(Type.EmptyTypes);
            Object obj = cons.Invoke(new Object[] { });
            WizardPage frame = (WizardPage)obj;
            frame.Host = this;
            LoadPage(frame);
        }
        /// <summary>
        /// Every call marks the wizard complete, so the next Next click calls Exit whatever
        /// finished is; finished only makes Enter press Finish. Back and Cancel are disabled, and
        /// the current profile is saved with any error ignored.
        /// </summary>
        internal void SetFinished(bool finished)
        {
            m_IsInstallationComplete = true;
            nextButton.Text = PSResources.Resource.GetButtonText("Finish");
            AcceptButton = null;
            EnableNext = true;
            EnableBack = false;
            EnableCancel = false;
            if (m_Profile != null)
            {
                try
                {
                    Helper.SaveProfile(m_Profile);
                }

                catch
                {
                }
            }
           
            if (finished)
            {
                AcceptButton = nextButton;
            }
        }

        /// <summary>
        /// Reads TARGETDIR from the cache or registry with no default, so nothing is cached, and
        /// returns quietly when the folder does not exist. The program file is started with that
        /// folder as working directory; a start failure is swallowed, with ErrorDialog letting
        /// Windows show its own message.
        /// </summary>
        internal void StartTorvonix()
        {

            String defPath = GetMSIProperty("TARGETDIR", null);
            if (!Directory.Exists(defPath))
                return;

            defPath = new DirectoryInfo(defPath).FullName;
            ProcessStartInfo pi = new ProcessStartInfo("Torvonix.exe");
            pi.WorkingDirectory = defPath;
            pi.ErrorDialog = true;
            try
            {
                Process.Start(pi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the form on the UI thread if it still exists, then exits the application, which
        /// raises ApplicationExit and so releases the mutex when it was acquired.
        /// </summary>
        internal void Exit()
        {
            EventHandler ev = new EventHandler((Object e, EventArgs s) => { Close(); });
            if (!IsDisposed && !Disposing)
                Invoke(ev);

            Application.Exit();
        }

        #endregion
        #region BUTTON AND CONTROL EVENTS
        internal void SetNextbuttonText(String caption)
        {
            nextButton.Text = caption;
        }
        internal bool EnableNext
        {
            get { return nextButton.Enabled; }
            set { nextButton.Enabled = value; }
        }
        internal bool EnableBack
        {
            get { return backButton.Enabled; }
            set { backButton.Enabled = value; }
        }
        internal bool EnableCancel
        {
            get { return cancelButton.Enabled; }
            set { cancelButton.Enabled = value; }
        }
        #endregion
        #region EVENTS
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// A finished wizard exits, close-on-next acts as Cancel, and only otherwise does the
        /// current page handle the click.
        /// </summary>
        private void nextButton_Click(object sender, EventArgs e)
        {
            if (m_IsInstallationComplete)
            {
                Exit();
                return;
            }
            if (m_CloseOnNextClick)
            {
                cancelButton_Click(cancelButton, EventArgs.Empty);
                return;
            }
            wizardPage.OnNextClicked();
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            if (m_Pages.Count > 0)
            {
                // Example: stack [WizardPage, EULA] with page X shown. This pop yields EULA,
                // NavigateToPage pushes X, and the second pop drops X, leaving [WizardPage].
                Type lastPage = m_Pages.Pop();
                NavigateToPage(lastPage);
                // Going back does not record the page left as one to come back to.
                m_Pages.Pop();
            }

        }

        /// <summary>
        /// Builds the update data for offline mode from files in the image folder and fills
        /// m_Installables the same way the online handler does.
        /// </summary>
        private UpdateInfo CreateUpdateInfo(String path)
        {
            UpdateInfo info = new UpdateInfo();
            String fullPath = String.Format("{0}{1}{2}", path, Path.DirectorySeparatorChar, "Torvonix.msi");
            FileInfo fInfo = new FileInfo(fullPath);
            info.FxVersion = Environment.Version.ToString();
            DownloadInfo download = new DownloadInfo();
            download.Isx64 = true;
            download.Name = Literals._ApplicationTitle;
            if (fInfo.Exists)
            {
                // Size is whole kilobytes, e.g. 5000 bytes gives 4.
                download.Size = fInfo.Length / 1024;
                download.Version = _VersionNumber;
            }
            // The main package path is set even when the file is missing, but its size and version
            // are then left unset.
            download.LocalPath = fInfo.Exists ? fInfo.FullName : fullPath;
            info.TorvonixDownload = download;

            fullPath = String.Format("{0}{1}{2}", path, Path.DirectorySeparatorChar, "JalraRen.msi");
            fInfo = new FileInfo(fullPath);
            if (fInfo.Exists)
            {
                DownloadInfo frameworkDownload = new DownloadInfo();
                frameworkDownload.Version = "1.0.8";
                frameworkDownload.Size = fInfo.Length / 1024;
                frameworkDownload.Isx64 = true;
                frameworkDownload.Name = "Torvonix Framework";
                frameworkDownload.LocalPath = fInfo.Exists ? fInfo.FullName : fullPath;
                info.FrameworkDownload = frameworkDownload;
            }

            // Same keying as the online path: the framework at key 1 when it is needed and its
            // file exists, then the main package.
            if (!m_IsFrameworkInstalled && info.FrameworkDownload != null)
            {
                InstallItem item = new InstallItem(info.FrameworkDownload);
                item.LocalPath = info.FrameworkDownload.LocalPath;
                item.SetProperty("FxVersion", info.FrameworkDownload.Version);
                item.Name = "JalraRen.msi";
                m_Installables.Add(1, item);
            }
            InstallItem itemPP = new InstallItem(info.TorvonixDownload);
            itemPP.LocalPath = info.TorvonixDownload.LocalPath;
            itemPP.Name = "Torvonix.msi";
            m_Installables.Add(m_Installables.Count + 1, itemPP);
            return info;
        }
        #endregion
        #endregion
        #endregion
    }
}
