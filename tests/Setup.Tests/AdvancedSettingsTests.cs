using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Torvonix.Dal.Common;
using Xunit;

namespace Torvonix.Setup.Tests
{
    public class AdvancedSettingsTests
    {
        static AdvancedSettings OpenAdvancedSettings(SetupWizard wizard)
        {
            Ui.AcceptLicence(wizard);
            Ui.Field<CheckBox>(Ui.WaitForPage<StartInstall>(wizard), "cbShowAdvancedConfig").Checked = true;
            Ui.Next(wizard);
            return Ui.WaitForPage<AdvancedSettings>(wizard);
        }

        [Fact]
        public void AdvancedInstallUsesTheEditedFolderThe32BitChoiceAndTheProfile()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi", "x64;1033");
                string folder = Path.Combine(sandbox.Root, "Custom folder");
                Ui.Run(() =>
                {
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image);
                    AdvancedSettings page = OpenAdvancedSettings(wizard);
                    TextBox targetDir = Ui.Field<TextBox>(page, "txtTargetDir");
                    Assert.Equal(sandbox.DefaultTarget, targetDir.Text);
                    targetDir.Text = folder;
                    Ui.Field<CheckBox>(page, "cbForce32Bit").Checked = true;
                    Ui.Field<ComboBox>(page, "cmbProvider").SelectedIndex = (int)DatabaseType.SQLServer;
                    Ui.Field<TextBox>(page, "txtConnectionString").Text = "Server=db;Database=torvonix";
                    Ui.Next(wizard);
                    Ui.WaitUntilInstalled(wizard);
                    Ui.Close(wizard);
                });
                Assert.Contains(String.Format("TARGETDIR=\"{0}\"", folder), Assert.Single(sandbox.Installs("Torvonix.msi")));
                Assert.Contains(sandbox.MsiLog, line => line.StartsWith("platform\t" + Path.Combine(folder, "Staging")) && line.EndsWith("\tIntel;1033\t0"));
                using (RegistryKey key = Sandbox.InstallKey())
                    Assert.Equal(folder, key.GetValue("TARGETDIR"));
                ConnectionProfile profile = Helper.GetDefaultProfile();
                Assert.Equal(DatabaseType.SQLServer, profile.DatabaseType);
                Assert.Equal(ConnectionProfile.SqlServerProvider, profile.Provider);
                Assert.Equal("Server=db;Database=torvonix", profile.ConnectionString);
            }
        }

        [Fact]
        public void EmptyInstallFolderIsRefusedWithAMessage()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                Ui.Run(() =>
                {
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image);
                    AdvancedSettings page = OpenAdvancedSettings(wizard);
                    Ui.Field<TextBox>(page, "txtTargetDir").Text = "  ";
                    Assert.Equal(1, Ui.CloseMessageBoxes(() => Ui.Next(wizard)));
                    Assert.Same(page, Ui.Page(wizard));
                    // Back goes page by page: to the ready-to-install page, then to the licence.
                    Button back = Ui.Field<Button>(wizard, "backButton");
                    back.PerformClick();
                    Ui.WaitForPage<StartInstall>(wizard);
                    back.PerformClick();
                    Assert.IsType<EULA>(Ui.Page(wizard));
                    Ui.Close(wizard);
                });
                Assert.Empty(sandbox.MsiLog);
            }
        }
    }
}
