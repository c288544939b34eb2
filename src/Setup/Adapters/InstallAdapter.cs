/*
 * Declares the contract every installable component follows: capability flags, an installed check,
 * and install, uninstall and repair calls that return uint status codes.
 */
namespace Torvonix.Setup.Adapters
{
    abstract class InstallAdapter
    {
        internal abstract bool IsX64Supported { get; }
        internal abstract bool RepairSupported { get;}
        internal abstract bool CanInstall { get; }
        internal abstract bool IsInstalled();
        internal abstract uint Install(string targetDir, SetupWizard host);
        internal abstract uint UnInstall();
        internal abstract uint Repair();
        /// <summary>
        /// By default the command line comes back unchanged, and a subclass may override this to
        /// rewrite or drop it.
        /// </summary>
        internal virtual string ProcessCommandline(string commandLine){ return commandLine; }
    }
}
