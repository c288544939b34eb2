/*
 * Wizard page where the user picks optional components and what happens after installation. OnLoad
 * decides which options are shown and how they start, using the installation options stored on the
 * host and, when downloads are skipped, the files present in the install image. The Click handlers
 * keep the choices consistent with each other and write them back to the host. OnNextClicked
 * stores the final choices, sets the MSI target directory and goes on to either the advanced
 * settings page or the installation page.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvonix.Setup;
using Torvonix.Setup.Localization;

namespace Torvonix.Setup
{
	class StartInstall : WizardPage
	{
		public StartInstall()
			: base()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			this.Localize();
			this.Host.EnableBack = true;
			this.lblInformation.Visible = true;
			cbInstallSSCE.Visible =Torvonix.Dal.Common.ConnectionProfile.IsSSCESupported();
			cbDownloadSampleDB.Visible = cbInstallSSCE.Visible;
			// Start program after installation.
			this.cbLaunchTorvonix.Checked = Helper.ToBoolean(Host.GetInstallationOption("autoStart"));
			// Show advanced configuration after installation.
			this.cbShowAdvancedConfig.Checked = Helper.ToBoolean(Host.GetInstallationOption("shwAdvanced"));
			Boolean sqlCEAlreadyInstalled = Torvonix.Dal.Common.ConnectionProfile.IsSSCEInstalled();
			// When SSCE is not supported both component boxes stay hidden with their designer
			// default of unchecked.
			if (cbInstallSSCE.Visible)
			{
				// The runtime is offered only when it is not installed yet. When downloads are
				// skipped it must also be in the image: an image path "D:\Setup" needs
				// "D:\Setup\PPFramework.msi".
				Boolean showSSCE = !sqlCEAlreadyInstalled;
				// Hide box to indicate to installer that SSCE is available through MSI.
				if (showSSCE && Host.m_SkipDownload)
				{
					String packagePath = String.Format("{0}{1}{2}", Host.m_ImagePath, System.IO.Path.DirectorySeparatorChar, "PPFramework.msi");
					showSSCE = System.IO.File.Exists(packagePath);
				}
				cbInstallSSCE.Visible = showSSCE;
				cbInstallSSCE.Checked = showSSCE && Helper.ToBoolean(Host.GetInstallationOption("SSCE"));

				// If the runtime is not installed yet, the database box starts checked. Otherwise
				// the stored dnldDB option decides, and when downloads are skipped the box is
				// cleared if Torvonix.sdf is missing from the image.
				Boolean dbexists = true;
				if (sqlCEAlreadyInstalled)
				{
					dbexists = Helper.ToBoolean(Host.GetInstallationOption("dnldDB"));
					if (Host.m_SkipDownload)
					{
						String databasePackagePath = String.Format("{0}{1}{2}", Host.m_ImagePath, System.IO.Path.DirectorySeparatorChar, "Torvonix.sdf");
						if(!System.IO.File.Exists(databasePackagePath))
						{
							dbexists = false;
						}
					}
				}
				cbDownloadSampleDB.Checked = dbexists;
			}
			lblAdditionalComponents.Visible = cbInstallSSCE.Visible || cbDownloadSampleDB.Visible;
			// Only the checkbox changes here. Setting Checked in code raises no Click, so the
			// stored shwAdvanced option keeps its value until the user clicks.
			if (cbInstallSSCE.Checked)
			{
				// SSCE checkbox overrides advanced options checkbox.
				cbShowAdvancedConfig.Checked = false;
			}
		}

		private void Localize()
		{
			Host.Title = PSResources.Resource.GetLiteral("ReadyToInstall");
			lblInformation.Text = PSResources.Resource.GetMessage("StartingInstall");
			lblAdditionalComponents.Text = PSResources.Resource.GetLiteral("ExtraComponent");
			cbInstallSSCE.Text = PSResources.Resource.GetLiteral("InstallSSCE");
			cbDownloadSampleDB.Text = PSResources.Resource.GetLiteral("DownloadDB");
			cbLaunchTorvonix.Text = PSResources.Resource.GetLiteral("StartProgramAfterInstall");
			cbShowAdvancedConfig.Text = PSResources.Resource.GetLiteral("ShowAdvancedOptions");
		}

		public override void OnNextClicked()
		{
			// Answering No unchecks the database box, so the dnldDB option stored below becomes
			// false.
			if (cbDownloadSampleDB.Checked && System.IO.File.Exists(SetupWizard.GetSSCEDatabasePath()))
			{
				if (MessageBox.Show(this, String.Format("SSCE database already exists on your computer downloading it again will result in loosing all your changes. Do you wish to continue?\n\nDatabase path\n'{0}'", SetupWizard.GetSSCEDatabasePath()), Literals._ApplicationTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
				{
					cbDownloadSampleDB.Checked = false;
				}
			}
			Host.SetInstallationOption("SSCE", cbInstallSSCE.Checked);
			Host.SetInstallationOption("dnldDB", cbDownloadSampleDB.Checked);
			String targetPath = null;
			// Uses the native Program Files folder on 64-bit Windows unless 32-bit is forced, and
			// the x86 folder otherwise.
			if (Torvonix.Setup.Native.Processor.IsX64() && !Host.Force32Bit)
			{
				targetPath = Helper.GetProgramFilesDirectory();
			}
			else
			{
				targetPath = Helper.GetX86ProgramFilesDirectory();
			}
			Host.Automatic = Helper.ToBoolean(Host.GetInstallationOption("autoStart"));

			Host.SetMSIProperty("TARGETDIR", System.IO.Path.Combine(targetPath, SetupWizard._DefaultSubDirectory));
			// Options are stored before navigating so that the next page reads the final choices.
			Type nextPageType = cbShowAdvancedConfig.Checked ? typeof(AdvancedSettings) : typeof(Installation);
			Host.NavigateToPage(nextPageType);
			base.OnNextClicked();
		}

		/// <summary>
		/// Handles Click for both the launch box and the advanced box, and stores both states on
		/// every call.
		/// </summary>
		private void OptionsChanged_Click(object sender, EventArgs e)
		{
			Host.SetInstallationOption("autoStart", this.cbLaunchTorvonix.Checked);
			Host.SetInstallationOption("shwAdvanced", this.cbShowAdvancedConfig.Checked);
		}

		/// <summary>
		/// Installing the runtime and showing advanced configuration exclude each other.
		/// OptionsChanged_Click is called by hand because changing Checked in code raises no Click.
		/// </summary>
		private void cbInstallSSCE_Click(object sender, EventArgs e)
		{
			if (cbInstallSSCE.Checked && cbShowAdvancedConfig.Checked)
			{
				cbShowAdvancedConfig.Checked = false;
				OptionsChanged_Click(cbShowAdvancedConfig, EventArgs.Empty);
			}
		}

		/// <summary>
		/// A database download needs the runtime. If the runtime is neither installed nor selected,
		/// its box is checked and its handler is run, which also clears the advanced option.
		/// </summary>
		private void cbDownloadSampleDB_Click(object sender, EventArgs e)
		{
			if (cbDownloadSampleDB.Checked)
			{
				if (!Torvonix.Dal.Common.ConnectionProfile.IsSSCEInstalled() && !cbInstallSSCE.Checked)
				{
					cbInstallSSCE.Checked = true;
					cbInstallSSCE_Click(cbInstallSSCE, EventArgs.Empty);
				}
			}
		}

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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.lblInformation = new System.Windows.Forms.Label();
            this.TLMain = new System.Windows.Forms.TableLayoutPanel();
            this.cbLaunchTorvonix = new System.Windows.Forms.CheckBox();
            this.cbShowAdvancedConfig = new System.Windows.Forms.CheckBox();
            this.lblAdditionalComponents = new System.Windows.Forms.Label();
            this.cbInstallSSCE = new System.Windows.Forms.CheckBox();
            this.cbDownloadSampleDB = new System.Windows.Forms.CheckBox();
            this.TLMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblInformation
            // 
            this.lblInformation.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblInformation.Location = new System.Drawing.Point(15, 23);
            this.lblInformation.Margin = new System.Windows.Forms.Padding(15, 3, 3, 3);
            this.lblInformation.Name = "lblInformation";
            this.lblInformation.Size = new System.Drawing.Size(483, 82);
            this.lblInformation.TabIndex = 7;
            // 
            // TLMain
            // 
            this.TLMain.ColumnCount = 1;
            this.TLMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.TLMain.Controls.Add(this.lblInformation, 0, 1);
            this.TLMain.Controls.Add(this.cbLaunchTorvonix, 0, 7);
            this.TLMain.Controls.Add(this.cbShowAdvancedConfig, 0, 8);
            this.TLMain.Controls.Add(this.lblAdditionalComponents, 0, 3);
            this.TLMain.Controls.Add(this.cbInstallSSCE, 0, 4);
            this.TLMain.Controls.Add(this.cbDownloadSampleDB, 0, 5);
            this.TLMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TLMain.Location = new System.Drawing.Point(0, 0);
            this.TLMain.Name = "TLMain";
            this.TLMain.RowCount = 10;
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 15F));
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.TLMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.TLMain.Size = new System.Drawing.Size(501, 332);
            this.TLMain.TabIndex = 8;
            // 
            // cbLaunchTorvonix
            // 
            this.cbLaunchTorvonix.AutoSize = true;
            this.cbLaunchTorvonix.Location = new System.Drawing.Point(3, 259);
            this.cbLaunchTorvonix.Name = "cbLaunchTorvonix";
            this.cbLaunchTorvonix.Size = new System.Drawing.Size(239, 17);
            this.cbLaunchTorvonix.TabIndex = 1;
            this.cbLaunchTorvonix.Text = "Launch Torvonix after installation is complete.";
            this.cbLaunchTorvonix.UseVisualStyleBackColor = true;
            this.cbLaunchTorvonix.Click += new System.EventHandler(this.OptionsChanged_Click);
            // 
            // cbShowAdvancedConfig
            // 
            this.cbShowAdvancedConfig.AutoSize = true;
            this.cbShowAdvancedConfig.Location = new System.Drawing.Point(3, 282);
            this.cbShowAdvancedConfig.Name = "cbShowAdvancedConfig";
            this.cbShowAdvancedConfig.Size = new System.Drawing.Size(171, 17);
            this.cbShowAdvancedConfig.TabIndex = 2;
            this.cbShowAdvancedConfig.Text = "Show advanced configuration.";
            this.cbShowAdvancedConfig.UseVisualStyleBackColor = true;
            this.cbShowAdvancedConfig.Click += new System.EventHandler(this.OptionsChanged_Click);
            // 
            // lblAdditionalComponents
            // 
            this.lblAdditionalComponents.AutoSize = true;
            this.lblAdditionalComponents.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAdditionalComponents.Location = new System.Drawing.Point(3, 126);
            this.lblAdditionalComponents.Margin = new System.Windows.Forms.Padding(3);
            this.lblAdditionalComponents.Name = "lblAdditionalComponents";
            this.lblAdditionalComponents.Size = new System.Drawing.Size(212, 15);
            this.lblAdditionalComponents.TabIndex = 10;
            this.lblAdditionalComponents.Text = "Additional components to install";
            // 
            // cbInstallSSCE
            // 
            this.cbInstallSSCE.AutoSize = true;
            this.cbInstallSSCE.Location = new System.Drawing.Point(3, 147);
            this.cbInstallSSCE.Name = "cbInstallSSCE";
            this.cbInstallSSCE.Size = new System.Drawing.Size(242, 17);
            this.cbInstallSSCE.TabIndex = 0;
            this.cbInstallSSCE.Text = "Install Torvonix\'s embedded database runtime.";
            this.cbInstallSSCE.UseVisualStyleBackColor = true;
            this.cbInstallSSCE.Click += new System.EventHandler(this.cbInstallSSCE_Click);
            // 
            // cbDownloadSampleDB
            // 
            this.cbDownloadSampleDB.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.cbDownloadSampleDB.AutoSize = true;
            this.cbDownloadSampleDB.Location = new System.Drawing.Point(3, 170);
            this.cbDownloadSampleDB.Name = "cbDownloadSampleDB";
            this.cbDownloadSampleDB.Size = new System.Drawing.Size(159, 17);
            this.cbDownloadSampleDB.TabIndex = 12;
            this.cbDownloadSampleDB.Text = "&Download default database.";
            this.cbDownloadSampleDB.UseVisualStyleBackColor = true;
            this.cbDownloadSampleDB.Click += new System.EventHandler(this.cbDownloadSampleDB_Click);
            // 
            // StartInstall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.TLMain);
            this.Name = "StartInstall";
            this.Size = new System.Drawing.Size(501, 332);
            this.TLMain.ResumeLayout(false);
            this.TLMain.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Designer-created controls whose Checked states hold the page's working copy of the
		/// installation options until OnNextClicked stores them.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label lblInformation;
		private System.Windows.Forms.TableLayoutPanel TLMain;
		private System.Windows.Forms.CheckBox cbLaunchTorvonix;
		private System.Windows.Forms.CheckBox cbShowAdvancedConfig;
		private System.Windows.Forms.Label lblAdditionalComponents;
		private System.Windows.Forms.CheckBox cbInstallSSCE;
		private System.Windows.Forms.CheckBox cbDownloadSampleDB;
	}
}
