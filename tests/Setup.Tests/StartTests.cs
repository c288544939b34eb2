/*
 * Checks how the setup program starts up. The tests cover how command-line arguments configure the
 * wizard, that a second copy is refused while the setup mutex is held, how the licence page gates
 * Next, and which provider factory a ConnectionProfile chooses for each database type. Argument
 * parsing goes through Ui.Main and inspects non-public wizard fields directly, while the
 * second-copy test calls the non-public Program.Main through reflection. The wizard checks run
 * inside Ui.Run, and the factory test needs no sandbox.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Torvonix.Dal.Common;
using Xunit;

namespace Torvonix.Setup.Tests
{
    public class StartTests
    {
        [Fact]
        public void ArgumentsSetTheWizardAsProgramParsesThem()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                Ui.Run(() =>
                {
                    // noequals has no equals sign, so it is not taken as a property; the command
                    // line below holds only KEY="VALUE".
                    SetupWizard wizard = Ui.Main("/imagepath", sandbox.Image, "/auto", "KEY=VALUE", "noequals");
                    Assert.Equal(sandbox.Image, wizard.m_ImagePath);
                    // An existing image folder also marks the download as skipped, and /auto also
                    // sets SkipConfiguration.
                    Assert.True(wizard.m_SkipDownload);
                    Assert.True(wizard.Automatic);
                    Assert.True(wizard.SkipConfiguration);
                    Assert.Equal("VALUE", wizard.GetMSIProperty("KEY"));
                    Assert.Equal("KEY=\"VALUE\"", wizard.GetMsiCommandLine());
                    wizard.Dispose();

                    // A folder that does not exist is ignored; /skipdownload then falls back to the current folder.
                    wizard = Ui.Main("-SkipConfig", "/imagepath", Path.Combine(sandbox.Root, "missing"), "/skipdownload");
                    Assert.True(wizard.SkipConfiguration);
                    Assert.False(wizard.Automatic);
                    // Here the missing folder leaves m_ImagePath unset, and /skipdownload then
                    // takes the current directory.
                    Assert.Equal(Environment.CurrentDirectory, wizard.m_ImagePath);
                    wizard.Dispose();

                    // Without /skipdownload, a missing folder leaves both the image path null and
                    // the download step enabled.
                    wizard = Ui.Main("/imagepath", Path.Combine(sandbox.Root, "missing"));
                    Assert.False(wizard.m_SkipDownload);
                    Assert.Null(wizard.m_ImagePath);
                    wizard.Dispose();

                    // A lone empty argument gives no wizard from Ui.Main.
                    Assert.Null(Ui.Main(""));
                });
            }
        }

        [Fact]
        public void ASecondCopyWarnsAndShowsNoWizard()
        {
            // Under Mono the named mutex is shared by threads, not processes: another thread holds it here.
            using (Sandbox sandbox = new Sandbox())
            using (ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false))
            {
                // Stands in for the first running copy. It signals held once it owns the mutex and
                // releases it only after done is set, because a mutex must be released by the
                // thread that owns it.
                Thread firstCopy = new Thread(() =>
                {
                    using (Mutex mutex = new Mutex(true, "PPDesktop setup Mutex"))
                    {
                        held.Set();
                        done.WaitOne();
                        mutex.ReleaseMutex();
                    }
                });
                firstCopy.Start();
                // Main must run only while the mutex is owned, or it would not see a second copy.
                held.WaitOne();
                try
                {
                    MethodInfo main = typeof(SetupWizard).Assembly.GetType("Torvonix.Setup.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                    Ui.Run(() =>
                    {
                        // Exactly one message box, the warning, must appear and be closed during
                        // Main, and no wizard form may remain open afterwards.
                        Assert.Equal(1, Ui.CloseMessageBoxes(() => main.Invoke(null, new object[] { new[] { "/imagepath", sandbox.Image } })));
                        Assert.Empty(Application.OpenForms.OfType<SetupWizard>());
                    });
                }
                finally
                {
                    // Signalling in finally lets the holding thread release the mutex and end even
                    // when an assertion above fails.
                    done.Set();
                    firstCopy.Join();
                }
            }
        }

        [Fact]
        public void LicencePageEnablesNextOnlyWhileTheAgreementIsTicked()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                sandbox.Package("Torvonix.msi");
                Ui.Run(() =>
                {
                    SetupWizard wizard = Ui.Start("/imagepath", sandbox.Image);
                    EULA page = Ui.WaitForPage<EULA>(wizard);
                    // The licence is the first page, so Back is disabled, and Next waits for the
                    // agreement box.
                    Assert.False(wizard.EnableNext);
                    Assert.False(wizard.EnableBack);
                    CheckBox agree = Ui.Field<CheckBox>(page, "cbAgreeEULA");
                    agree.Checked = true;
                    Assert.True(wizard.EnableNext);
                    agree.Checked = false;
                    Assert.False(wizard.EnableNext);

                    // Cancel is expected to hide the wizard, which the wait below checks before
                    // closing it.
                    Ui.Field<Button>(wizard, "cancelButton").PerformClick();
                    Ui.WaitFor(() => !wizard.Visible);
                    Ui.Close(wizard);
                });
            }
        }

        [Fact]
        public void ProfileFactoryFollowsTheDatabaseType()
        {
            // SSCE is reported as not installed here, yet the SqlServerCe types still load and
            // serve the factory below.
            Assert.False(ConnectionProfile.IsSSCEInstalled());
            ConnectionProfile compact = new ConnectionProfile("Data Source=x.sdf", ConnectionProfile.SqlServerCeProvider, DatabaseType.SQLServerCe);
            Assert.IsType<System.Data.SqlServerCe.SqlCeConnection>(compact.Factory.CreateConnection());
            Assert.IsType<System.Data.SqlServerCe.SqlCeParameter>(compact.Factory.CreateParameter());

            ConnectionProfile server = new ConnectionProfile("Server=.", ConnectionProfile.SqlServerProvider, DatabaseType.SQLServer);
            // For the full SQL Server provider, the profile's factory is the one
            // DbProviderFactories registers under that name.
            Assert.Equal(DbProviderFactories.GetFactory(ConnectionProfile.SqlServerProvider).GetType(), server.Factory.GetType());

            ConnectionProfile unregistered = new ConnectionProfile("x", "No.Such.Provider", DatabaseType.MySQL);
            // An unregistered provider name gives a null Factory rather than an exception.
            Assert.Null(unregistered.Factory);
        }
    }
}
