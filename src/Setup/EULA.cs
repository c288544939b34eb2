/*
 * A wizard page that shows the licence text and allows Next only once the agreement box is ticked.
 * OnLoad localizes the labels, fills the text box, disables Back and Next, and restores the
 * checkbox from the stored "eula" option. The CheckedChanged handler keeps that option and the
 * Next button in step with the box. Next leads to Installation when the host skips configuration,
 * and to StartInstall otherwise.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static Torvonix.Setup.Localization.PSResources;

#endregion

namespace Torvonix.Setup
{
    /// <summary>
    /// Wizard page to handle the licence agreement acceptance
    /// </summary>
    internal class EULA : WizardPage
    {
        #region Designer fields

        private IContainer components;
        private Button btnPrint;
        private CheckBox cbAgreeEULA;
        private Panel pnlEULA;
        private RichTextBox rbLicense;

        #endregion

        #region Constructor, OnLoad()

        public EULA()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Localize();
            if (!String.IsNullOrEmpty(Host.UpdateInfo.EULA))
            {
                rbLicense.Text = Host.UpdateInfo.EULA;
            }
            // Next stays off until cbAgreeEULA_CheckedChanged turns it on. That handler also runs
            // when the stored option below sets Checked to true, so a page the user returns to
            // keeps Next enabled.
            Host.EnableNext = false;

            rbLicense.Font = UIPreferences.FixedWidthFont;
            rbLicense.Rtf = Resource.GetString("App-EULA");
            rbLicense.Focus();

            Host.EnableBack = false;

            // Set the checkbox value to its previously stored one
            cbAgreeEULA.Checked = Helper.ToBoolean(Host.GetInstallationOption("eula"));
        }

        private void Localize()
        {
            Host.Title = Resource.GetLiteral("EULA");
            cbAgreeEULA.Text = Resource.GetLiteral("EulaAgreement");
            btnPrint.Text = Resource.GetButtonText("Print");
        }

        #endregion

        #region OnNextClicked() and CommitChanges()

        public override void OnNextClicked()
        {
            // Skipping configuration jumps straight to the Installation page.
            Type nextPage = Host.SkipConfiguration ? typeof (Installation) : typeof (StartInstall);
            Host.NavigateToPage(nextPage);

            base.OnNextClicked();
        }

        /// <summary>
        /// Empty because the agreement is already saved to the installation options each time the
        /// checkbox changes.
        /// </summary>
        public override void CommitChanges()
        {
        }

        #endregion

        #region btnPrint_Click

        private void btnPrint_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Every toggle is written through to the host, so the stored option and the Next button
        /// always match the box.
        /// </summary>
        private void cbAgreeEULA_CheckedChanged(object sender, EventArgs e)
        {
            Host.SetInstallationOption("eula", cbAgreeEULA.Checked);
            Host.EnableNext = cbAgreeEULA.Checked;
        }

        #endregion

        #region Designer

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            btnPrint = new Button();
            cbAgreeEULA = new CheckBox();
            pnlEULA = new Panel();
            rbLicense = new RichTextBox();
            pnlEULA.SuspendLayout();
            SuspendLayout();
            // 
            // btnPrint
            // 
            btnPrint.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnPrint.FlatStyle = FlatStyle.System;
            btnPrint.Location = new Point(423, 303);
            btnPrint.Name = "btnPrint";
            btnPrint.Size = new Size(75, 23);
            btnPrint.TabIndex = 2;
            btnPrint.Text = "P&rint";
            btnPrint.UseVisualStyleBackColor = true;
            btnPrint.Visible = false;
            btnPrint.Click += new EventHandler(btnPrint_Click);
            // 
            // cbAgreeEULA
            // 
            cbAgreeEULA.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            cbAgreeEULA.AutoSize = true;
            cbAgreeEULA.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cbAgreeEULA.Location = new Point(6, 307);
            cbAgreeEULA.Name = "cbAgreeEULA";
            cbAgreeEULA.Size = new Size(264, 19);
            cbAgreeEULA.TabIndex = 1;
            cbAgreeEULA.Text = "I've read and agree with licence agreement.";
            cbAgreeEULA.UseVisualStyleBackColor = true;
            cbAgreeEULA.CheckedChanged += new EventHandler(cbAgreeEULA_CheckedChanged);
            // 
            // pnlEULA
            // 
            pnlEULA.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pnlEULA.BorderStyle = BorderStyle.FixedSingle;
            pnlEULA.Controls.Add(rbLicense);
            pnlEULA.Location = new Point(-1, -1);
            pnlEULA.Name = "pnlEULA";
            pnlEULA.Size = new Size(503, 300);
            pnlEULA.TabIndex = 3;
            // 
            // rbLicense
            // 
            rbLicense.BackColor = Color.White;
            rbLicense.BorderStyle = BorderStyle.None;
            rbLicense.Dock = DockStyle.Fill;
            rbLicense.Location = new Point(0, 0);
            rbLicense.Name = "rbLicense";
            rbLicense.ReadOnly = true;
            rbLicense.Size = new Size(501, 298);
            rbLicense.TabIndex = 0;
            rbLicense.Text = "";
            // 
            // EULA
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(pnlEULA);
            Controls.Add(cbAgreeEULA);
            Controls.Add(btnPrint);
            Name = "EULA";
            Size = new Size(501, 332);
            pnlEULA.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
