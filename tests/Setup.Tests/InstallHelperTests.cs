using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Torvonix.Setup.Adapters;
using Torvonix.Setup.Native;
using Xunit;

namespace Torvonix.Setup.Tests
{
    public class InstallHelperTests
    {
        [Fact]
        public void CleanRemovesNativeImagesStagedPackagesAndTheInstalledValues()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                string install = Path.Combine(sandbox.Root, "install", "Torvonix desktop");
                string staging = Path.Combine(install, "Staging");
                Directory.CreateDirectory(staging);
                File.WriteAllText(Path.Combine(staging, "Torvonix.msi"), "");
                File.WriteAllText(Path.Combine(staging, "Torvonix_42.msi"), "");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torvonix Ltd\Install"))
                {
                    key.SetValue("Version", "5.54");
                    key.SetValue("Installed", "1");
                    key.SetValue("TARGETDIR", install);
                }
                Ui.Run(() =>
                {
                    // A path that does not exist gives its message and leaves everything alone.
                    Assert.Equal(1, Ui.CloseMessageBoxes(() => Assert.Null(Ui.Main("/clean", Path.Combine(sandbox.Root, "missing")))));
                    Assert.Equal("5.54", Sandbox.InstallKey().GetValue("Version"));

                    Assert.Null(Ui.Main("/clean", install + "\""));
                });
                Assert.Equal(new[] { String.Format("uninstall Torvonix /AppBase:{0}", install) }, sandbox.NgenLog);
                Assert.False(Directory.Exists(Path.Combine(sandbox.Root, "install")));
                using (RegistryKey key = Sandbox.InstallKey())
                {
                    Assert.Equal(new[] { "TARGETDIR" }, key.GetValueNames());
                }
            }
        }

        [Fact]
        public void InstallPackageRemovesOlderCopiesStagesAFreshOneAndPrunesOnSuccess()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi", "Intel;1033,1036");
                string target = Path.Combine(sandbox.Root, "target");
                string staging = Path.Combine(target, "Staging");
                Directory.CreateDirectory(staging);
                string older = Path.Combine(staging, "Torvonix_42.msi");
                File.Copy(Path.Combine(sandbox.Image, "Torvonix.msi"), older);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torvonix Ltd\Install"))
                    key.SetValue("TARGETDIR", target);
                InstallItem item = new InstallItem("Torvonix.msi", "Torvonix", "5.54", 1, true);
                item.LocalPath = Path.Combine(sandbox.Image, "Torvonix.msi");
                uint code = 1;
                Ui.Run(() =>
                {
                    SetupWizard host = new SetupWizard();
                    host.SetMSIProperty("KEY", "VALUE");
                    code = InstallHelper.InstallPackage(item, target, host);
                    host.Dispose();
                });
                Assert.Equal(0u, code);
                string staged = Assert.Single(Directory.GetFiles(staging));
                Assert.Matches(@"Torvonix_\d+\.msi$", staged);
                Assert.NotEqual(older, staged);
                string platform = Processor.Architecture == ProcessorArchitecture.X64 ? "x64" : "Intel";
                Assert.Equal(new[]
                {
                    String.Format("install\t{0}\tREMOVE=ALL SKIPCLEANUP=1 \t0", older),
                    String.Format("platform\t{0}\t{1};1033,1036\t0", staged, platform),
                    String.Format("install\t{0}\tKEY=\"VALUE\" SKIPCLEANUP=\"1\" TARGETDIR=\"{1}\"\t0", staged, target)
                }, sandbox.MsiLog);
            }
        }

        [Fact]
        public void InstallPackageOfARefusedPackageIsAnErrorAndKeepsTheStagedCopy()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.NotAPackage("Torvonix.msi");
                string target = Path.Combine(sandbox.Root, "target");
                InstallItem item = new InstallItem("Torvonix.msi", "Torvonix", "5.54", 1, true);
                item.LocalPath = Path.Combine(sandbox.Image, "Torvonix.msi");
                Ui.Run(() =>
                {
                    SetupWizard host = new SetupWizard();
                    Assert.Throws<Win32Exception>(() => InstallHelper.InstallPackage(item, target, host));
                    host.Dispose();
                });
                Assert.Single(Directory.GetFiles(Path.Combine(target, "Staging"), "Torvonix_*.msi"));
                Assert.Empty(sandbox.MsiLog);
            }
        }
    }
}
