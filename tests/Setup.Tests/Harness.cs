using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Torvonix.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvonix.Setup.Tests
{
    /// <summary>
    /// A fresh folder for the image, Program Files and the stand-ins' logs, pointed at through the
    /// environment; the registry key and the default database that the wizard writes are removed
    /// before and after.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        public string Image { get { return Path.Combine(Root, "image"); } }
        public string ProgramFiles { get { return Path.Combine(Root, "ProgramFiles"); } }
        public string DefaultTarget { get { return Path.Combine(ProgramFiles, "Torvonix Ltd", "Torvonix desktop"); } }

        public Sandbox()
        {
            Directory.CreateDirectory(Image);
            Environment.SetEnvironmentVariable("ProgramFiles", ProgramFiles);
            Environment.SetEnvironmentVariable("MSI_STUB_LOG", Path.Combine(Root, "msi.log"));
            Environment.SetEnvironmentVariable("NGEN_STUB_LOG", Path.Combine(Root, "ngen.log"));
            Clean();
        }

        public void Package(string name, string template = "Intel;1033")
        {
            byte[] signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            File.WriteAllBytes(Path.Combine(Image, name), signature.Concat(System.Text.Encoding.ASCII.GetBytes(template + "\0")).ToArray());
        }

        public void NotAPackage(string name)
        {
            File.WriteAllText(Path.Combine(Image, name), "not a package");
        }

        public string[] MsiLog { get { return ReadLog("msi.log"); } }
        public string[] NgenLog { get { return ReadLog("ngen.log"); } }

        /// <summary>The command lines that MsiInstallProduct got for packages staged from name.</summary>
        public string[] Installs(string name)
        {
            string prefix = "install\t";
            return MsiLog.Where(l => l.StartsWith(prefix) && Path.GetFileName(l.Split('\t')[1]).StartsWith(Path.GetFileNameWithoutExtension(name) + "_")).Select(l => l.Split('\t')[2]).ToArray();
        }

        public static RegistryKey InstallKey()
        {
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torvonix Ltd\Install");
        }

        string[] ReadLog(string name)
        {
            string path = Path.Combine(Root, name);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        static void Clean()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Torvonix Ltd", false);
            // The database path is relative here ("C:\Torvonix\Data" is a folder name under Linux).
            string database = SetupWizard.GetSSCEDatabasePath();
            string top = database.Substring(0, database.IndexOf(Path.DirectorySeparatorChar));
            if (Directory.Exists(top))
                Directory.Delete(top, true);
        }

        public void Dispose()
        {
            Clean();
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Drives the wizard as a user would, on a UI thread of its own.
    /// </summary>
    public static class Ui
    {
        static readonly Type s_Program = typeof(SetupWizard).Assembly.GetType("Torvonix.Setup.Program");

        public static void Run(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("The UI thread did not finish.");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>The wizard that Program builds from these arguments, shown.</summary>
        internal static SetupWizard Start(params string[] args)
        {
            SetupWizard wizard = Main(args);
            wizard.Show();
            return wizard;
        }

        internal static SetupWizard Main(params string[] args)
        {
            try
            {
                return (SetupWizard)s_Program.GetMethod("MainImpl", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal static void Close(SetupWizard wizard)
        {
            wizard.ReleaseExclusivity();
            wizard.Dispose();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Condition not met in time.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static WizardPage Page(SetupWizard wizard)
        {
            return Field<WizardPage>(wizard, "wizardPage");
        }

        internal static T WaitForPage<T>(SetupWizard wizard) where T : WizardPage
        {
            WaitFor(() => Page(wizard) is T && Page(wizard).IsHandleCreated);
            Application.DoEvents();
            return (T)Page(wizard);
        }

        internal static void Next(SetupWizard wizard)
        {
            Field<Button>(wizard, "nextButton").PerformClick();
            Application.DoEvents();
        }

        internal static string Information(SetupWizard wizard)
        {
            return Field<Label>(wizard, "lblInformation").Text.Trim();
        }

        internal static bool Finished(SetupWizard wizard)
        {
            return Field<bool>(wizard, "m_IsInstallationComplete");
        }

        /// <summary>Ticks the licence box and goes on from the licence page.</summary>
        internal static void AcceptLicence(SetupWizard wizard)
        {
            Field<CheckBox>(WaitForPage<EULA>(wizard), "cbAgreeEULA").Checked = true;
            Next(wizard);
        }

        /// <summary>Licence, ready-to-install page (ticking the boxes named), Installation, to the end.</summary>
        internal static Installation InstallWith(SetupWizard wizard, params string[] boxes)
        {
            AcceptLicence(wizard);
            StartInstall start = WaitForPage<StartInstall>(wizard);
            foreach (string box in boxes)
                Field<CheckBox>(start, box).Checked = true;
            Next(wizard);
            return WaitUntilInstalled(wizard);
        }

        internal static Installation WaitUntilInstalled(SetupWizard wizard)
        {
            Installation page = WaitForPage<Installation>(wizard);
            WaitFor(() => Finished(wizard), 120);
            return page;
        }

        internal static string Status(Installation page)
        {
            return Field<Label>(page, "lblStatus").Text;
        }

        /// <summary>Closes the message boxes that the action shows, and returns how many it showed.</summary>
        public static int CloseMessageBoxes(Action action)
        {
            int shown = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    shown++;
                    form.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return shown;
        }
    }
}
