/*
 * Runs the wizard in its online mode against a local update service process started by
 * UpdateServer. UpdateServer picks a free loopback port and launches the service executable under
 * mono with that port and a release folder. It waits until the port accepts TCP connections, then
 * points the process-wide WebRequest.DefaultWebProxy at the port, so every web request in the test
 * process reaches the service whatever host it names. Disconnect points the proxy at a port where
 * nothing listens. WriteRelease puts release.txt and both packages in the sandbox image, which
 * each test passes to the service. The tests cover a full download and install, an up-to-date
 * release, connection and service faults, and the texts NetworkUtils builds from WebException
 * failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Torvonix.Common.Windows;
using Torvonix.Setup.Localization;
using Xunit;

namespace Torvonix.Setup.Tests
{
    /// <summary>
    /// The update service stand-in on a free port of 127.0.0.1 as the web proxy, over a release
    /// folder under the sandbox.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Handle to the mono process. Dispose kills it and waits for it to exit.
        /// </summary>
        readonly Process m_Process;
        /// <summary>
        /// The port is assigned as a field initializer, so it is already set when the constructor
        /// formats the command line.
        /// </summary>
        public readonly int Port = FreePort();

        public UpdateServer(string release)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/UpdateService/bin/Debug/net48/UpdateService.exe");
            // Arguments are the quoted executable path, the port, and the quoted release folder.
            m_Process = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1} \"{2}\"", exe, Port, release)) { UseShellExecute = false });
            // Polls until a TCP connection to the port succeeds, passing 30 as the wait limit. A
            // SocketException means the service is not listening yet.
            Ui.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            }, 30);
            // The proxy is switched only after the service accepts connections, so the first
            // request cannot race its start-up.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
        }

        /// <summary>A proxy where nothing listens.</summary>
        public static void Disconnect()
        {
            // A port that was free a moment ago refuses connections, which is why the test below
            // expects WebExceptionStatus.ConnectFailure.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FreePort());
        }

        static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port. Stopping the listener
            // releases the port for the next user.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process has ended before the caller starts the
            // next server or disposes the sandbox.
            m_Process.Kill();
            m_Process.WaitForExit();
        }
    }

    public class OnlineTests
    {
        static void WriteRelease(Sandbox sandbox, string version, bool beta)
        {
            // release.txt holds one Key=Value pair per line, separated by \n. Beta is written as
            // lowercase true or false.
            File.WriteAllText(Path.Combine(sandbox.Image, "release.txt"), String.Format(
                "Version={0}\nBeta={1}\nTorvonix=Torvonix.msi\nFramework=JalraRen.msi\nFxVersion=1.0.8\n", version, beta ? "true" : "false"));
            sandbox.Package("Torvonix.msi");
            sandbox.Package("JalraRen.msi");
        }

        /// <summary>Started as Program starts it without arguments, away from any Torvonix.msi.</summary>
        static SetupWizard StartOnline()
        {
            Assert.False(File.Exists("Torvonix.msi"));
            SetupWizard wizard = new SetupWizard();
            wizard.Show();
            return wizard;
        }

        /// <summary>
        /// Runs an online start until the wizard reaches its finished page, returns the information
        /// text shown there, and checks that Next then closes or hides the wizard.
        /// </summary>
        static string MessageOf(Sandbox sandbox)
        {
            // The closure sets this value inside Ui.Run, and it is read after Ui.Run returns.
            string message = null;
            Ui.Run(() =>
            {
                SetupWizard wizard = StartOnline();
                Ui.WaitFor(() => Ui.Finished(wizard));
                message = Ui.Information(wizard);
                Ui.Next(wizard);
                Assert.True(wizard.IsDisposed || !wizard.Visible);
                Ui.Close(wizard);
            });
            return message;
        }

        [Fact]
        public void OnlineInstallDownloadsTheReleaseAndInstallsIt()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                WriteRelease(sandbox, "5.60", false);
                // The sample database is written outside the image and zipped into Torvonix.zip
                // under the entry name Torvonix.sdf. Its text must later appear at the compact
                // database path.
                File.WriteAllText(Path.Combine(sandbox.Root, "Torvonix.sdf"), "sample database");
                using (ZipArchive zip = ZipFile.Open(Path.Combine(sandbox.Image, "Torvonix.zip"), ZipArchiveMode.Create))
                    zip.CreateEntryFromFile(Path.Combine(sandbox.Root, "Torvonix.sdf"), "Torvonix.sdf");
                using (new UpdateServer(sandbox.Image))
                {
                    Ui.Run(() =>
                    {
                        SetupWizard wizard = StartOnline();
                        Installation page = Ui.InstallWith(wizard);
                        Assert.Equal(PSResources.Resource.GetMessage("InstallationComplete"), Ui.Status(page));
                        // The service was called over HTTPS, so it hands out HTTPS downloads.
                        Assert.All(Ui.Field<InstallItem[]>(page, "m_Items").Where(i => i.Path != null), i => Assert.StartsWith("https://", i.Path));
                        Ui.Close(wizard);
                    });
                }
                // MsiLog lines are tab-separated. The single install line whose path contains
                // Torvonix_ gives the staged download in its second field, and that file must
                // match the image's Torvonix.msi byte for byte.
                string staged = Assert.Single(sandbox.MsiLog, line => line.StartsWith("install\t") && line.Contains("Torvonix_")).Split('\t')[1];
                Assert.Equal(File.ReadAllBytes(Path.Combine(sandbox.Image, "Torvonix.msi")), File.ReadAllBytes(staged));
                Assert.Single(sandbox.Installs("JalraRen.msi"));
                Assert.Equal("sample database", File.ReadAllText(SetupWizard.GetSSCEDatabasePath()));
                // The recorded Version comes from release.txt (5.60), not from a local image.
                using (RegistryKey key = Sandbox.InstallKey())
                    Assert.Equal("5.60", key.GetValue("Version"));
            }
        }

        [Fact]
        public void ReleaseNoNewerThanTheInstalledOneIsUpToDate()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                WriteRelease(sandbox, "5.60", false);
                // Recording the same version as the release makes the run stop at the up-to-date
                // message. No MSI call is made, as the empty MsiLog check confirms.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torvonix Ltd\Install"))
                    key.SetValue("Version", "5.60");
                using (new UpdateServer(sandbox.Image))
                    Assert.Equal(PSResources.Resource.GetMessage("SystemUptoDate"), MessageOf(sandbox));
                Assert.Empty(sandbox.MsiLog);

                // An installed 9.0 is older than release 10.0, though it sorts after it as text.
                WriteRelease(sandbox, "10.0", false);
                // An existing Torvonix.exe in the registered TARGETDIR, together with the version
                // value, presents 9.0 as the installed release.
                Directory.CreateDirectory(sandbox.DefaultTarget);
                File.WriteAllText(Path.Combine(sandbox.DefaultTarget, "Torvonix.exe"), "");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torvonix Ltd\Install"))
                {
                    key.SetValue("Version", "9.0");
                    key.SetValue("TARGETDIR", sandbox.DefaultTarget);
                }
                using (new UpdateServer(sandbox.Image))
                    Ui.Run(() =>
                    {
                        SetupWizard wizard = StartOnline();
                        // Waiting for either outcome means a run that wrongly finishes as up to
                        // date fails the IsType check instead of timing out.
                        Ui.WaitFor(() => Ui.Finished(wizard) || Ui.Page(wizard) is EULA);
                        Assert.IsType<EULA>(Ui.Page(wizard));
                        Ui.Close(wizard);
                    });
            }
        }

        [Fact]
        public void NoConnectionOrAServiceFaultIsShownAndNextCloses()
        {
            using (Sandbox sandbox = new Sandbox())
            {
                // Disconnect runs before any server starts, so the first run meets a refused
                // connection.
                UpdateServer.Disconnect();
                Assert.Equal(NetworkUtils._ConnectionError, MessageOf(sandbox));

                // No release.txt: the service answers with a fault.
                using (new UpdateServer(sandbox.Image))
                    Assert.StartsWith("The release cannot be read", MessageOf(sandbox));
            }
        }

        [Fact]
        public void NetworkFailureMessagesFollowTheFailure()
        {
            using (Sandbox sandbox = new Sandbox())
            using (new UpdateServer(sandbox.Image))
            {
                // The request goes through the proxy to the local service, so downloads.example
                // need not resolve. The missing file yields a 404, which must appear in the built
                // message.
                WebException notFound = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://downloads.example/Download/missing.msi"));
                Assert.Contains("404", NetworkUtils.CreateNetworkFailureMessage(notFound));
                Assert.True(NetworkUtils.IsWebAccessible(true, null));
            }
            // Once the server is disposed, the proxy is moved to an unused port so the next
            // request is refused.
            UpdateServer.Disconnect();
            WebException refused = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://downloads.example/"));
            Assert.Equal(WebExceptionStatus.ConnectFailure, refused.Status);
            Assert.Contains(NetworkUtils._ConnectionError, NetworkUtils.CreateNetworkFailureMessage(refused));
            Assert.False(NetworkUtils.IsWebAccessible(true, null));
            // A name-resolution failure is built directly, since a proxy is set and no real lookup
            // would take place.
            Assert.Contains("resolved", NetworkUtils.CreateNetworkFailureMessage(new WebException("x", WebExceptionStatus.NameResolutionFailure)));
        }
    }
}
