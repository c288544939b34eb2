/*
 * Groups fixed short string constants, one per setup option name. The private constructor blocks
 * instances because every member is a constant.
 */
namespace Torvonix.Setup
{
    internal class OptionsConstants
    {
        internal const string StartAfterInstall = "autoStart";
        internal const string ShowAdvancedOptions = "shwAdvanced";
        internal const string InstallServer = "instServer";
        internal const string EulaAgreed = "eula";
        internal const string InstallSSCE = "SSCE";
        internal const string DownloadSSCEDB = "dnldDB";

        private OptionsConstants() { }
    }
}
