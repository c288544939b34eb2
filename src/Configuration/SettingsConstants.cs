/*
 * Builds this application's registry path and application data folder, and opens or copies
 * registry keys. GetRootKey joins a fixed vendor path, the WinForms product name and a version,
 * and caches the result on first call. Read walks a backslash-separated path from a key the caller
 * supplies. CopyKey duplicates a subkey, with its values and descendants, under a new name beside
 * it.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Torvonix.Configuration
{
	public static class SettingsConstants
	{
		internal const String SettingsKey = "Settings";

		internal const String OptInForBetaKey = "OptInForBetaUpdates";

		internal const String _RootKey = "SOFTWARE\\Torvonix Ltd\\";
		internal const String _FXVersion = "FxVersion";
		internal const String _Version = "Version";

		internal const String _InstallKey = "Install";
		internal const String _NetworkKey = "Network";
		internal const String _ProxyKey = "Proxy";
		
		internal const String _ConnectionKey = "ConnectionString";
		internal const String _ProviderKey = "Provider";
		internal const String _DBTypeKey = "DBType";

		public static String _TorvonixVersion = "4.0";

		/// <summary>
		/// Cache for GetRootKey(); once it is set, later changes to _TorvonixVersion do not change
		/// the path returned.
		/// </summary>
		private static String _Basekey;
		//Return the base key of this applicaiton.
		public static String GetRootKey()
		{
			if (_Basekey != null)
				return _Basekey;

			_Basekey = GetRootKey(SettingsConstants._TorvonixVersion);

			return _Basekey;
		}

		/// <summary>
		/// With product name "App" and version "4.0" this yields "SOFTWARE\Torvonix Ltd\App\4.0", a
		/// relative path that callers open under a hive key.
		/// </summary>
		internal static String GetRootKey(String torvonixVersion)
		{
			StringBuilder keyStr = new StringBuilder();
			keyStr.Append(_RootKey);
			keyStr.Append(Application.ProductName);
			keyStr.Append("\\");
			keyStr.Append(torvonixVersion);

			return keyStr.ToString();
		}

		//Returns the &writble registry key corresponding to the given path.
		public static RegistryKey Read(RegistryKey key, String basePath, Boolean writable)
		{
			Int32 curPos = 0;
			Int32 indx = 0;
			String pathElement = basePath;
			RegistryKey retKey = key;

			if (key == null)
				return null;

			if (basePath == null)
				return retKey;

			// Each pass takes the text up to the next backslash, so "A\B" opens A, then opens B
			// under A and closes A. Empty segments from doubled or trailing backslashes are
			// skipped, and once a subkey is missing retKey stays null for the rest of the path.
			do
			{
				indx = basePath.IndexOf("\\", curPos);
				if (indx != -1)
				{					
					pathElement = basePath.Substring(curPos, indx - curPos);					
					curPos = indx + 1;
				}
				else
				{
					pathElement = basePath.Substring(curPos);
				}

				if (retKey != null && !String.IsNullOrEmpty(pathElement))
				{
					RegistryKey subKey = retKey.OpenSubKey(pathElement, writable);
					// The caller's own key is never closed here, and the caller owns the returned
					// key unless it is the key passed in.
					if (retKey != key)
					{
						retKey.Close();
					}
					retKey = subKey;
				}
			} while (indx != -1);
			return retKey;
		}

		/// <summary>
		/// Any exception gives false, but the destination key is created before the source is
		/// opened, so it can exist after a failure.
		/// </summary>
		internal static Boolean CopyKey(RegistryKey parentKey, String keyNameToCopy, String newKeyName)
		{
			try
			{
				//Create new key
				using (RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName))
				{
					//Open the sourceKey we are copying from
					using (RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy))
					{
						RecurseCopyKey(sourceKey, destinationKey);
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Copies each value with its original kind, then creates each child key under the
		/// destination and recurses into it, depth first.
		/// </summary>
		private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
		{
			//Copy all the values
			foreach (String valueName in sourceKey.GetValueNames())
			{
				Object objValue = sourceKey.GetValue(valueName);
				RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
				destinationKey.SetValue(valueName, objValue, valKind); 
			}

			//Now Create all of the child keys
			foreach (String sourceSubKeyName in sourceKey.GetSubKeyNames())
			{
				using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
				using (RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
				{
					RecurseCopyKey(sourceSubKey, destSubKey);
				}
			}		
		}

		public static String _ApplicationDataFolder = String.Format("C:\\Torvonix\\4.0{0}", System.IO.Path.DirectorySeparatorChar);
	}
}
