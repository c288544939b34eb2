/*
 * A wizard page that collects the install folder, a 32-bit choice and, on a first install only, a
 * data provider and connection string, then hands them to Host. OnLoad fills the controls from
 * Host and hides those that do not apply. OnNextClicked checks the folder, writes the choices back
 * and moves to the Installation page. The combo's entries and s_ProviderNames share indexes, so
 * one selected index picks both the provider name and the DatabaseType.
 */
using System;
using System.Windows.Forms;
using Torvonix.Dal.Common;
using Torvonix.Setup.Localization;

namespace Torvonix.Setup
{
    /// <summary>
    /// The install folder, the 32-bit choice and, on a first install, the database profile.
    /// </summary>
    class AdvancedSettings : WizardPage
    {
        /// <summary>
        /// Invariant provider names, indexed as ConnectionProfile.GetDataProviders() and DatabaseType.
        /// "Default" keeps the profile that the wizard already has.
        /// </summary>
        private static readonly String[] s_ProviderNames = new String[]
        {
            null,
            String.Empty,
            ConnectionProfile.SqlServerProvider,
            ConnectionProfile.SqlServerCeProvider,
            ConnectionProfile.OracleProvider,
            ConnectionProfile.MySQLProvider,
            ConnectionProfile.ODBCProvider,
            ConnectionProfile.OLEDBProvider
        };

        public AdvancedSettings()
            : base()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Localize runs after base.OnLoad and replaces the designer's texts with PSResources
            // literals.
            Localize();
            Host.EnableBack = true;
            // A missing TargetDir property leaves the box empty, and OnNextClicked rejects an
            // empty box.
            txtTargetDir.Text = Host.GetMSIProperty(Constants.PropertyNames.TargetDir, String.Empty);
            // The box is shown only on x64; elsewhere OnNextClicked stores false, whatever Checked
            // was loaded with.
            cbForce32Bit.Visible = Native.Processor.IsX64();
            cbForce32Bit.Checked = Host.Force32Bit;
            cmbProvider.Items.AddRange(ConnectionProfile.GetDataProviders());
            // Index 0 is the entry that leaves Host.Profile untouched when Next is pressed.
            cmbProvider.SelectedIndex = 0;
            lblProvider.Visible = cmbProvider.Visible = lblConnectionString.Visible = txtConnectionString.Visible = Host.IsFirstInstall;
        }

        private void Localize()
        {
            Host.Title = PSResources.Resource.GetLiteral("AdvancedSettings");
            lblTargetDir.Text = PSResources.Resource.GetLiteral("InstallFolder");
            cbForce32Bit.Text = PSResources.Resource.GetLiteral("Install32Bit");
            lblProvider.Text = PSResources.Resource.GetLiteral("DatabaseProvider");
            lblConnectionString.Text = PSResources.Resource.GetLiteral("ConnectionString");
        }

        public override void OnNextClicked()
        {
            String targetDir = txtTargetDir.Text.Trim();
            // A folder of only spaces trims to empty. The return skips navigation and
            // base.OnNextClicked, so the page stays open.
            if (targetDir.Length == 0)
            {
                MessageBox.Show(this, PSResources.Resource.GetMessage("EmptyInstallFolder"), Literals._ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtTargetDir.Focus();
                return;
            }
            Host.SetMSIProperty(Constants.PropertyNames.TargetDir, targetDir);
            Host.Force32Bit = cbForce32Bit.Visible && cbForce32Bit.Checked;
            // Example: SelectedIndex 2 gives ConnectionProfile.SqlServerProvider and
            // (DatabaseType)2. Index 0 builds nothing, and on a later install the hidden combo is
            // ignored.
            if (Host.IsFirstInstall && cmbProvider.SelectedIndex > 0)
            {
                Host.Profile = new ConnectionProfile(txtConnectionString.Text.Trim(), s_ProviderNames[cmbProvider.SelectedIndex], (DatabaseType)cmbProvider.SelectedIndex);
            }
            Host.NavigateToPage(typeof(Installation));
            base.OnNextClicked();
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

        private void InitializeComponent()
        {
            this.lblTargetDir = new System.Windows.Forms.Label();
            this.txtTargetDir = new System.Windows.Forms.TextBox();
            this.cbForce32Bit = new System.Windows.Forms.CheckBox();
            this.lblProvider = new System.Windows.Forms.Label();
            this.cmbProvider = new System.Windows.Forms.ComboBox();
            this.lblConnectionString = new System.Windows.Forms.Label();
            this.txtConnectionString = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblTargetDir
            // 
            this.lblTargetDir.AutoSize = true;
            this.lblTargetDir.Location = new System.Drawing.Point(15, 23);
            this.lblTargetDir.Name = "lblTargetDir";
            this.lblTargetDir.Size = new System.Drawing.Size(74, 13);
            this.lblTargetDir.TabIndex = 0;
            this.lblTargetDir.Text = "Install folder:";
            // 
            // txtTargetDir
            // 
            this.txtTargetDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtTargetDir.Location = new System.Drawing.Point(18, 42);
            this.txtTargetDir.Name = "txtTargetDir";
            this.txtTargetDir.Size = new System.Drawing.Size(465, 20);
            this.txtTargetDir.TabIndex = 1;
            // 
            // cbForce32Bit
            // 
            this.cbForce32Bit.AutoSize = true;
            this.cbForce32Bit.Location = new System.Drawing.Point(18, 72);
            this.cbForce32Bit.Name = "cbForce32Bit";
            this.cbForce32Bit.Size = new System.Drawing.Size(160, 17);
            this.cbForce32Bit.TabIndex = 2;
            this.cbForce32Bit.Text = "Install the 32-bit version.";
            this.cbForce32Bit.UseVisualStyleBackColor = true;
            // 
            // lblProvider
            // 
            this.lblProvider.AutoSize = true;
            this.lblProvider.Location = new System.Drawing.Point(15, 110);
            this.lblProvider.Name = "lblProvider";
            this.lblProvider.Size = new System.Drawing.Size(100, 13);
            this.lblProvider.TabIndex = 3;
            this.lblProvider.Text = "Database provider:";
            // 
            // cmbProvider
            // 
            this.cmbProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbProvider.Location = new System.Drawing.Point(18, 129);
            this.cmbProvider.Name = "cmbProvider";
            this.cmbProvider.Size = new System.Drawing.Size(220, 21);
            this.cmbProvider.TabIndex = 4;
            // 
            // lblConnectionString
            // 
            this.lblConnectionString.AutoSize = true;
            this.lblConnectionString.Location = new System.Drawing.Point(15, 163);
            this.lblConnectionString.Name = "lblConnectionString";
            this.lblConnectionString.Size = new System.Drawing.Size(94, 13);
            this.lblConnectionString.TabIndex = 5;
            this.lblConnectionString.Text = "Connection string:";
            // 
            // txtConnectionString
            // 
            this.txtConnectionString.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtConnectionString.Location = new System.Drawing.Point(18, 182);
            this.txtConnectionString.Name = "txtConnectionString";
            this.txtConnectionString.Size = new System.Drawing.Size(465, 20);
            this.txtConnectionString.TabIndex = 6;
            // 
            // AdvancedSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblTargetDir);
            this.Controls.Add(this.txtTargetDir);
            this.Controls.Add(this.cbForce32Bit);
            this.Controls.Add(this.lblProvider);
            this.Controls.Add(this.cmbProvider);
            this.Controls.Add(this.lblConnectionString);
            this.Controls.Add(this.txtConnectionString);
            this.Name = "AdvancedSettings";
            this.Size = new System.Drawing.Size(501, 332);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblTargetDir;
        private System.Windows.Forms.TextBox txtTargetDir;
        private System.Windows.Forms.CheckBox cbForce32Bit;
        private System.Windows.Forms.Label lblProvider;
        private System.Windows.Forms.ComboBox cmbProvider;
        private System.Windows.Forms.Label lblConnectionString;
        private System.Windows.Forms.TextBox txtConnectionString;
    }
}
