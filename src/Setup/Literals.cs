using System;

namespace Torvonix.Setup
{
	/// <summary>
	/// Each property performs a fresh resource lookup on every read. Nothing is cached, so the text
	/// follows the current resources.
	/// </summary>
	static class Literals
	{
		// External Quote constant is used in messages that will be displayed to end-users
		internal static String _InstallingMessage
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetMessage("Installing");
			}
		}

		internal static String _ApplicationTitle
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetLiteral("AppTitle");
			}
		}

		// External Quote constant is used in messages that will be displayed to end-users
		internal static String _OptimizingMessage
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetMessage("Optimizing");
			}
		}

		internal static String InstallationFailedMessage
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetMessage("InstallationFailed");
			}
		}

		internal static String DownloadingComponents
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetMessage("DownloadingComponents");
			}
		}

		/// <summary>
		/// Unlike the neighbouring download text, this is looked up with GetLiteral rather than
		/// GetMessage.
		/// </summary>
		internal static String DownloadingProgress
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetLiteral("DownloadingProgress");
			}
		}

		internal static String InstallingPackages
		{
			get
			{
				return Torvonix.Setup.Localization.PSResources.Resource.GetMessage("InstallingPackages");
			}
		}
	}
}
