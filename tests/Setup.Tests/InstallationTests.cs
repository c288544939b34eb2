/*
 * Drives the setup wizard to its installation page inside a Sandbox, then checks what the wizard
 * left behind: recorded package installs and their MSI command lines, the ngen log, the install
 * registry key, the copied database and the default connection profile. Each test registers
 * packages in the sandbox image, runs the wizard inside Ui.Run, and makes its sandbox assertions
 * after that block returns. In the failure tests, NotAPackage makes one item fail. A failing
 * runtime package leaves the other items installed, while a failing Torvonix.msi stops the run
 * with the failure message before the install key is written.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Torvonix.Dal.Common;
using Torvonix.Setup.Localization;
using Xunit;

namespace Torvonix.Setup.Tests
{
    public class InstallationTests
    {
        [Fact]
        public void LocalImageInstallsBothPackagesAndRecordsTheProperties()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                sandbox.Package("JalraRen.msi");
                Ui.Run(() =>
                {
                    // The trailing KEY=VALUE argument becomes an MSI property. It is expected
                    // quoted as KEY="VALUE" on the package command lines and unquoted in the
                    // registry.
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image, "KEY=VALUE");
                    Installation page = Ui.InstallWith(wizard);
                    Assert.Equal(PSResources.Resource.GetMessage("InstallationComplete"), Ui.Status(page));
                    Ui.Close(wizard);
                });
                // No target folder is chosen in the wizard, so both packages are expected to
                // receive the sandbox default as TARGETDIR.
                string target = String.Format("TARGETDIR=\"{0}\"", sandbox.DefaultTarget);
                // Assert.Single returns the only recorded command line for the package and fails
                // if the package was installed zero times or more than once.
                string framework = Assert.Single(sandbox.Installs("JalraRen.msi"));
                string product = Assert.Single(sandbox.Installs("Torvonix.msi"));
                Assert.Contains(target, framework);
                Assert.Contains("KEY=\"VALUE\"", framework);
                Assert.Contains(target, product);
                // Only the product package is expected to carry FxVersion. The framework command
                // line is checked just for TARGETDIR and the user property.
                Assert.Contains("FxVersion=\"1.0.8\"", product);
                // After installing, the ngen log must show Torvonix.exe under the target folder,
                // with that folder as its AppBase.
                Assert.Contains(String.Format("install {0} /AppBase:{1}", Path.Combine(sandbox.DefaultTarget, "Torvonix.exe"), sandbox.DefaultTarget), sandbox.NgenLog);
                using (RegistryKey key = Sandbox.InstallKey())
                {
                    // The install key stores the properties the install was run with, plus a
                    // Version value that is not passed on the command line.
                    Assert.Equal(sandbox.DefaultTarget, key.GetValue("TARGETDIR"));
                    Assert.Equal("VALUE", key.GetValue("KEY"));
                    Assert.Equal("1.0.8", key.GetValue("FxVersion"));
                    Assert.Equal("5.54", key.GetValue("Version"));
                }
                Assert.True(Helper.IsFrameworkInstalled());
            }
        }

        [Fact]
        public void DatabaseRuntimeAndDefaultDatabaseAreInstalledWithTheirProfile()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                sandbox.Package("PPFramework.msi");
                sandbox.Package("SSCERuntime-ENU-x86.msi");
                sandbox.Package("SSCERuntime-ENU.msi");
                // A Torvonix.sdf placed in the image is expected to be copied to the compact
                // database path when cbDownloadSampleDB is ticked.
                File.WriteAllText(Path.Combine(sandbox.Image, "Torvonix.sdf"), "database");
                Ui.Run(() =>
                {
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image, "KEY=VALUE");
                    Ui.InstallWith(wizard, "cbInstallSSCE", "cbDownloadSampleDB");
                    Ui.Close(wizard);
                });
                // The two runtime packages get an empty command line, so the user's KEY=VALUE
                // reaches only Torvonix.msi.
                Assert.Equal("", Assert.Single(sandbox.Installs("SSCERuntime-ENU-x86.msi")));
                Assert.Equal("", Assert.Single(sandbox.Installs("SSCERuntime-ENU.msi")));
                Assert.Contains("KEY=\"VALUE\"", Assert.Single(sandbox.Installs("Torvonix.msi")));
                Assert.Equal("database", File.ReadAllText(SetupWizard.GetSSCEDatabasePath()));
                // The default profile is expected to point at the copied compact database through
                // the SqlServerCe provider.
                ConnectionProfile profile = Helper.GetDefaultProfile();
                Assert.Equal(DatabaseType.SQLServerCe, profile.DatabaseType);
                Assert.Equal(ConnectionProfile.SqlServerCeProvider, profile.Provider);
                Assert.Equal("Data Source=" + SetupWizard.GetSSCEDatabasePath(), profile.ConnectionString);
            }
        }

        [Fact]
        public void AutomaticStartGoesFromTheLicenceStraightToInstallation()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                Ui.Run(() =>
                {
                    // With /auto, only the licence needs accepting; no other page is driven before
                    // the install runs.
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image, "/auto");
                    Ui.AcceptLicence(wizard);
                    Ui.WaitUntilInstalled(wizard);
                    Assert.True(wizard.Automatic);
                    // Next stays enabled after an automatic install finishes.
                    Assert.True(wizard.EnableNext);
                    Ui.Close(wizard);
                });
                Assert.Contains(String.Format("TARGETDIR=\"{0}\"", sandbox.DefaultTarget), Assert.Single(sandbox.Installs("Torvonix.msi")));
            }
        }

        [Fact]
        public void FailedItemThatIsNotVitalFailsAloneAndRebootCodeIsKept()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                sandbox.Package("PPFramework.msi");
                // The x86 runtime is made unusable, so its install item fails while the other
                // runtime package is still present.
                sandbox.NotAPackage("SSCERuntime-ENU-x86.msi");
                sandbox.Package("SSCERuntime-ENU.msi");
                Ui.Run(() =>
                {
                    // REBOOT=Force is expected to leave RebootRequired set even though one item
                    // failed.
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image, "REBOOT=Force");
                    Installation page = Ui.InstallWith(wizard, "cbInstallSSCE");
                    Assert.Equal(PSResources.Resource.GetMessage("InstallationComplete"), Ui.Status(page));
                    // The per-item results live in the page's non-public m_Items array, read by
                    // name through Ui.Field.
                    InstallItem[] items = Ui.Field<InstallItem[]>(page, "m_Items");
                    Assert.Equal(InstallStatus.Failed, items.Single(i => i.Name == "SSCERuntime-ENU-x86.msi").State);
                    Assert.Equal(InstallStatus.Installed, items.Single(i => i.Name == "SSCERuntime-ENU.msi").State);
                    Assert.Equal(InstallStatus.Installed, items.Single(i => i.Name == "Torvonix.msi").State);
                    Assert.True(wizard.RebootRequired);
                    // The autoStart option is expected to be false when a reboot is pending.
                    Assert.False(Helper.ToBoolean(wizard.GetInstallationOption("autoStart")));
                    Ui.Close(wizard);
                });
                // The failed item leaves no install record at all, unlike the items around it.
                Assert.Empty(sandbox.Installs("SSCERuntime-ENU-x86.msi"));
                Assert.Single(sandbox.Installs("Torvonix.msi"));
            }
        }

        [Fact]
        public void FailedVitalItemStopsTheInstallationWithTheFailureMessage()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("JalraRen.msi");
                // Here the failing item is the product itself, so the run is expected to stop with
                // the failure message.
                sandbox.NotAPackage("Torvonix.msi");
                Ui.Run(() =>
                {
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image);
                    Installation page = Ui.InstallWith(wizard);
                    Assert.Equal(Literals.InstallationFailedMessage, Ui.Status(page));
                    Ui.Close(wizard);
                });
                // JalraRen.msi was installed before the failure, and its record remains.
                Assert.Single(sandbox.Installs("JalraRen.msi"));
                // InstallKey returns null here because the failed run never writes the install
                // key.
                Assert.Null(Sandbox.InstallKey());
            }
        }
    }
}
