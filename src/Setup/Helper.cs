/*
 * Static helpers for the installer: text padding, logging exceptions to a file on the desktop,
 * locating Program Files and the ngen tool, and running ngen to install or remove native images.
 * Registry helpers under HKEY_LOCAL_MACHINE read the installed version, a framework marker and the
 * beta opt-in flag, and load or store the default ConnectionProfile. SaveProfile and
 * GetDefaultProfile share the Provider, ConnectionString and DBType value names, with DBType
 * written as a DWORD, which the reading cast expects. Loose conversions in ToBoolean and ToInt32
 * turn registry values of mixed types into bool or int, treating unreadable input as false or
 * zero.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Data;
using Microsoft.Win32;
using Torvonix.Configuration;
using Torvonix.Dal.Common;

namespace Torvonix.Setup
{
    static class Helper
    {
        public static string PadString(string text, int padLength)
        {
            // A null or empty text, or a pad length below one, is returned unchanged.
            if (padLength < 1 || string.IsNullOrEmpty(text))
                return text;
            
            // PadLeft takes a total width, so adding the current length yields exactly padLength
            // leading spaces: "ab" with 3 gives "   ab". The checked sum throws OverflowException
            // instead of wrapping near int.MaxValue.
            return text.PadLeft(checked(text.Length + padLength), ' ');
        }

        internal static void DumpException(Exception exception, bool prompt)
        {
            Process currentProcess = Process.GetCurrentProcess();

            // The name holds only the process start hour, minute and second with no zero padding.
            // 1:23:4 and 12:3:4 both give "LordeLor-1234.log", and every error in one run appends
            // to the same file.
            string logFileName = string.Format("LordeLor-{0}{1}{2}.log", currentProcess.StartTime.Hour, currentProcess.StartTime.Minute, currentProcess.StartTime.Second);
            string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            StringBuilder builder = new StringBuilder(desktopFolder);
            builder.Append(Path.DirectorySeparatorChar);
            builder.Append(logFileName);

            // An existing log file is appended to rather than overwritten, so several errors from
            // one run accumulate.
            FileMode mode = File.Exists(builder.ToString()) ? FileMode.Append : FileMode.Create;
            // FileShare.Write lets other writers open the same file while this stream is open.
            using (FileStream fileStream = new FileStream(builder.ToString(), mode, FileAccess.Write, FileShare.Write))
            {
                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(string.Format("{0} - {1}", DateTime.Now.ToString(), exception.Message));
                    // WriteLine already ends the line, so this adds an empty line between the
                    // header and the full exception text.
                    writer.Write(writer.NewLine);
                    // Exception.ToString includes the type, message, inner exceptions and stack
                    // trace.
                    writer.Write(exception.ToString());
                }
            }
            if (prompt)
                System.Windows.Forms.MessageBox.Show(string.Format("An Error has occurred. Error log is placed in a file called '{0}' on user's desktop folder '{1}'.", logFileName, desktopFolder),
                    Literals._ApplicationTitle,
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Error);
        }
        /// <summary>
        /// Gets the X86 program files folder.
        /// Used for x64 OS.
        /// </summary>
        /// <returns></returns>
        internal static string GetX86ProgramFilesDirectory()
        {
            DirectoryInfo info = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            // A trailing separator is appended so callers can concatenate file names directly.
            return info.FullName + Path.DirectorySeparatorChar;
        }

        internal static string GetProgramFilesDirectory()
        {
            //Get the ProgramFiles directory path from the Windows (Shell API)
            string path = Native.NativeMethods.SHGetFolderPath(0x8026/*CSIDL_FLAG_CREATE | CSIDL_PROGRAM_FILES*/);
            // A bare drive such as "D:" gets a separator, becoming "D:\"; longer paths are
            // returned as they are.
            if (path.Length == 2)//Terminate backslash if we found root directory (C:\, D:\, ...)
                if(path[1].Equals(':'))
                    path += Path.DirectorySeparatorChar;
            return path;
        }

        internal static string GetNgenPath(bool force32bit)
        {
            string suffix = string.Empty;
            // Only a 64-bit process selects Framework64, and only when force32bit is false; a
            // 32-bit process always uses the Framework folder.
            if (UIntPtr.Size == 8)
            {
                if (force32bit)
                    suffix = "";
                else
                    suffix = "64";
            }

            //environmental variable as {Win}\Microsoft.NET\Framework\v2.0.58727\ngen.exe
            string environmentPath = @"%WINDIR%\Microsoft.NET\Framework" + suffix + "\\v" + Environment.Version.ToString(3) + "\\";
            // On a 64-bit process with runtime 2.0.50727 and force32bit false this expands to the
            // Windows folder followed by Microsoft.NET\Framework64\v2.0.50727\, since ToString(3)
            // keeps major, minor and build.
            string path =  Environment.ExpandEnvironmentVariables(environmentPath);
            string ngenFullName = Path.Combine(path, "ngen.exe");
            return ngenFullName;
        }
        
        /// <summary>
        /// Installs or Uninstalls native image for the specified assembly.
        /// </summary>
        /// <param name="name">Name of the assembly (file name, full path, or without the extension is valid)</param>
        /// <param name="delete">if set to <c>true</c> [delete].</param>
        /// <param name="force32bit">if set to <c>true</c> [force32bit].</param>
        /// <param name="appBasePath">The app base path.</param>
        internal static void InstallAssembly(string name,bool delete,bool force32bit,string appBasePath)
        {
            // For removal the name is cut to a bare assembly name, so "C:\App\Foo.dll" becomes
            // "Foo"; for install it is joined to the application base path.
            if (delete)
            {
                name = Path.GetFileName(name);
                name = Path.ChangeExtension(name, null);
            }
            else
                name = Path.Combine(appBasePath, name);

            string command = delete ? "uninstall" : "install";
            string fileParams = "\"" + name + "\"";
            string appbaseParams = " /AppBase:\"" + appBasePath + "\"";
            // Install of Foo.dll from C:\App produces: install "C:\App\Foo.dll"
            // /AppBase:"C:\App", with two spaces because the AppBase part already starts with one.
            string startInfoParams = string.Format("{0} {1} {2}", command, fileParams,appbaseParams);
            string ngenPath = GetNgenPath(force32bit);
            ProcessStartInfo startInfo = new ProcessStartInfo(ngenPath, startInfoParams);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Blocks until ngen exits; its exit code is not read, so a failed install or uninstall
            // goes unreported.
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        internal static bool ToBoolean(object value)
        {
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;
            if (value is string)
            {
                string str = (string)value;
                if (string.IsNullOrEmpty(str))
                    return false;
                // Matches by prefix, so any string beginning with "true" in any case counts as
                // true.
                if (str.StartsWith("true", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (str.Equals(".T.", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (str.Equals(".F.", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (str.Equals(".Y.", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (str.Equals(".N.", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // Strings not matched above, and other non-bool types, are judged by their number: "1"
            // or a boxed 1 gives true, while "2", "yes" or "false" give false.
            int numberValue = ToInt32(value);
            return numberValue == 1;
        }

        /// <summary>
        /// Booleans map to 1 or 0; anything else goes through ToString and int.TryParse.
        /// </summary>
        internal static int ToInt32(object obj)
        {
            if (obj == null)
                return (int)0;
            if (obj is bool)
            {
                if (((bool)obj) == false)
                    return (int)0;
                return (int)1;
            }
            int result = 0;
            // A failed parse sets result to 0, so text such as "abc" or "1.5" returns 0.
            int.TryParse(obj.ToString(), out result);
            return result;
        }

        internal static string GetTorvonixVersion()
        {
            string subKey = string.Format("{0}{1}", "SOFTWARE\\Torvonix Ltd\\", "Install");
            // Opened read-only; a missing key or missing Version value both give null.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key != null)
                {
                    object value = key.GetValue("Version", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null)
                        return null;
                    return value.ToString();
                }
            }
            return null;
        }
        /// <summary>
        /// Gets a value indicating whether a valid Windows Form assembly on the local disc is installed or not.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if it is installed; otherwise, <c>false</c>.
        /// </value>
        internal static bool IsFrameworkInstalled()
        {

            string subKey = string.Format("{0}{1}", "SOFTWARE\\Torvonix Ltd\\", "Install");
            bool isInstalled = false;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                if (key != null)
                {
                    object value = key.GetValue("FxVersion", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // A value counts only if it is non-empty once trimmed; whitespace alone means
                    // not installed.
                    isInstalled = value != null && !string.IsNullOrEmpty(value.ToString().Trim());
                }
            }
            // Without the registry marker, a loadable assembly matching this exact strong name is
            // treated as an unknown framework install and aborts setup with an exception instead
            // of returning false.
            if (!isInstalled)
            {
                System.Reflection.Assembly assembly = null;
                try
                {
                    //DevComponents.DotNetBar2, Version=6.9.0.0, Culture=neutral, PublicKeyToken=7eb7c3a35b91de04
                    assembly = System.Reflection.Assembly.Load(
                            string.Format("{0}, Version={1}, Culture={2}, PublicKeyToken={3}",
                                "DevComponents.DotNetBar2",
                                "6.9.0.0",
                                "neutral",
                                "7eb7c3a35b91de04"));
                }
                catch { }
                if (assembly != null)
                    throw new InvalidCastException("Unknown version of 'Torvonix framework' found, Please uninstall it and try again.");
            }
            return isInstalled;
        }

        internal static bool IsBetaBuildsEnabled()
        {
            RegistryKey key = SettingsConstants.Read(Registry.LocalMachine, string.Format("{0}\\{1}", SettingsConstants.GetRootKey(), "Settings"), false);
            if (key != null)
            {
                // A missing value defaults to 0, which ToBoolean turns into false; a stored 1, "1"
                // or "true" opts in.
                object value = key.GetValue("OptInForBetaUpdates", 0, RegistryValueOptions.DoNotExpandEnvironmentNames);
                key.Close();
                return ToBoolean(value);
            }
            return false;
        }

        internal static bool CheckPreviousVersionExists(string version)
        {
            return GetDefaultProfile() != null;
        }

        internal static ConnectionProfile GetDefaultProfile()
        {
            // A missing root key or a missing ConnectionString value both mean no earlier
            // installation, and the key is closed before returning null.
            RegistryKey key = SettingsConstants.Read(Registry.LocalMachine, SettingsConstants.GetRootKey(), false);
            if (key == null || key.GetValue("ConnectionString") == null)
            {
                if (key != null)
                    key.Close();
                return null;
            }

            try
            {
                //Some private version have ConnectionString with null value.
                //in spite of not having CV, to avoid null exception.
                string connString = null;
                object obj = key.GetValue("ConnectionString", string.Empty);
                if (obj != null)
                    connString = obj.ToString();

                // Absent Provider and DBType values fall back to the SQL Server client name and
                // type; DBType must be stored as a DWORD, as SaveProfile writes it, for the enum
                // cast to succeed.
                ConnectionProfile p = new ConnectionProfile(
                    connString,
                    key.GetValue("Provider", ConnectionProfile.SqlServerProvider).ToString()
                    , (DatabaseType)key.GetValue("DBType", DatabaseType.SQLServer));
                return p;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on both the success and failure paths, so the key is always closed once it
                // was opened here.
                key.Close();
            }
        }

        internal static void SaveProfile(ConnectionProfile profile)
        {
            // A null profile is ignored and nothing is written.
            if (profile == null)
                return;

            // Opened writable; when the root key does not exist yet it is created under
            // HKEY_LOCAL_MACHINE.
            RegistryKey key = SettingsConstants.Read(Registry.LocalMachine, SettingsConstants.GetRootKey(), true);
            if (key == null)
                key = Registry.LocalMachine.CreateSubKey(SettingsConstants.GetRootKey());

            key.SetValue("Provider", profile.Provider, RegistryValueKind.String);
            key.SetValue("ConnectionString", profile.ConnectionString, RegistryValueKind.String);
            // The type is stored as its integer value so GetDefaultProfile can cast it back to the
            // enum.
            key.SetValue("DBType", (int)profile.DatabaseType, RegistryValueKind.DWord);
            // Flush forces the values to the registry before the key is closed.
            key.Flush();
            key.Close();
        }
    }
}
