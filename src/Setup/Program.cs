/*
 * Starts the setup program. It turns the arguments into a SetupWizard, allows only one running
 * instance through a named mutex, and then runs the wizard as the message loop. If the first
 * argument is /clean, it removes an installation instead and exits without showing any UI.
 * Unhandled exceptions, from the domain or from the UI thread, are dumped and then end the
 * application. The mutex stays in a static field from the instance check until ApplicationExit
 * releases it.
 */
using System;

using System.IO;

using System.Windows.Forms;

using System.Threading;

using static Torvonix.Setup.Localization.PSResources;

namespace Torvonix.Setup
{
	internal static class Program
	{
        /// <summary>
        /// This is static so the named mutex stays referenced for the whole run and OnExit can
        /// release it.
        /// </summary>
        static Mutex _Mutex;

		[STAThread]
		static void  Main(string[] parameters)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
            // Subscribed before any window exists, so the mutex is released however the message
            // loop ends.
            Application.ApplicationExit += OnExit;
            SetupWizard hostWizard = null;

            // Installed before argument parsing, so an exception thrown while building the wizard
            // still reaches HandleUnhandled.
            SetExceptionHAndlers();

			if (parameters != null && parameters.Length > 0)
			{
                hostWizard = MainImpl(parameters);
			}
			else
			{
                hostWizard = new SetupWizard();

                // With no arguments, a Torvonix.msi in the current directory means a local image.
                // In that case download is skipped and that directory is used.
                if (!hostWizard.m_SkipDownload)
                {
                    hostWizard.m_SkipDownload = File.Exists("Torvonix.msi");
                    if (hostWizard.m_SkipDownload)
                    {
                        hostWizard.m_ImagePath = Environment.CurrentDirectory;
                    }
                }
			}

            // A null wizard means either the first argument was empty or a /clean run has
            // finished, so nothing more is shown.
            if(hostWizard == null)
            {
                return;
            }

            // The instance check comes after the null return, so /clean runs even while another
            // setup process is open.
            if (!IsFirstInstance())
            {
                MessageBox.Show(Resource.GetMessage("SingletoneWarning"), Literals._ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            Application.Run(hostWizard);
		}

		static SetupWizard MainImpl(string[] args)
		{
            // Only the first argument is checked for emptiness and for /clean, and an empty first
            // argument stops setup.
            string firstArg = args[0];
            if (string.IsNullOrEmpty(firstArg))
            {
                return null;
            }

            string path;
            if (firstArg.Equals("/clean", StringComparison.OrdinalIgnoreCase))
            {
                //only one parameter is expected
                path = args[1];
                // /clean takes its path from the second argument and returns null, so Main exits
                // without opening a window.
                Adapters.InstallHelper.RemoveTorvonix(path);
                return null;
            }

            SetupWizard setupHost = new SetupWizard();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (!string.IsNullOrEmpty(arg))
                {
                    // Switches match regardless of case, but an unmatched argument goes to
                    // AddPropertyFromArg in its original case.
                    string cmd = arg.ToLower();
                    switch(cmd)
                    {                        
                        case "/imagepath":
                        case "-imagepath":
                            // /imagepath ends with break instead of continue, so it falls through
                            // to the directory check below, which every other switch skips.
                            path = null;                        
                            // The next argument is consumed as the path, and if /imagepath comes
                            // last the current directory is used. For example, "/imagepath img
                            // -auto" moves i past "img", so -auto is parsed next.
                            if (args.Length > (i + 1))
                            {
                                arg = args[++i];
                                if (!string.IsNullOrEmpty(arg))
                                {
                                    path = Path.GetFullPath(arg);
                                }
                            }
                            else
                            {
                                path = Environment.CurrentDirectory;
                            }
						    break;

                        case "/skipdownload":
                        case "-skipdownload":
                            setupHost.m_SkipDownload = true;
                            continue;
                        
                        case "-auto":
                        case "/auto":
                            setupHost.Automatic = true;
                            setupHost.SkipConfiguration = true;
                            continue;

                        case "-skipconfig":
                        case "/skipconfig":
                            setupHost.SkipConfiguration = true;
                            continue;

                        default:
                            setupHost.AddPropertyFromArg(arg);
                            continue;
                    }

                    // If the directory does not exist, or the path is null because the next
                    // argument was empty, the image path and the download setting stay untouched.
                    if (!Directory.Exists(path))
                    {
                        continue;
                    }
                    setupHost.m_ImagePath = path;
                    setupHost.m_SkipDownload = true;
                }
            }

            // For example, "/skipdownload" on its own sets no image path, so the current directory
            // becomes the image source.
            if (setupHost.m_SkipDownload && string.IsNullOrEmpty(setupHost.m_ImagePath))
            {
                setupHost.m_ImagePath = Environment.CurrentDirectory;
            }

            return setupHost;
		}

        static bool IsFirstInstance()
        {
            // The name is shared across processes, so a second setup process opens this same
            // mutex.
            _Mutex = new Mutex(false, "PPDesktop setup Mutex");
            // A zero timeout makes this a try that never waits: it is true only if this process
            // now owns the mutex.
            bool result = _Mutex.WaitOne(TimeSpan.Zero, false);
            return result;
        }

        static void OnExit(object sender, EventArgs args)
        {
            // Any error while releasing or closing is ignored so that exit can go on.
            try { _Mutex.ReleaseMutex(); _Mutex.Close(); }
            catch { }
        }

        static void SetExceptionHAndlers()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(HandleUnhandled);
            Application.ThreadException += new ThreadExceptionEventHandler(HandleUnhandled);
        }

        [System.Diagnostics.DebuggerHidden()]
        static void HandleUnhandled(object sender, UnhandledExceptionEventArgs args)
        {
            // If ExceptionObject is not an Exception, the event is ignored and no exit is forced.
            Exception ex = args.ExceptionObject as Exception;
            if (ex == null)
            {
                return;
            }
            Helper.DumpException(ex, true);
            Application.Exit();
        }

        [System.Diagnostics.DebuggerHidden()]
        static void HandleUnhandled(object sender, ThreadExceptionEventArgs args)
        {
            // UI-thread exceptions are dumped the same way, and the application closes instead of
            // showing the default exception dialog.
            Helper.DumpException(args.Exception, true);
            Application.Exit();
        }
    }
}
