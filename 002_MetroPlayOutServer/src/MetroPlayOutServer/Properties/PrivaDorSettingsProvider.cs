/*
 * Computes the folders that the PortableSettingsProvider base uses for user.config, plus data
 * folders that other code can ask for. Registry lookups go through ReadRegValueWow64, which
 * returns the supplied default on any failure, so an empty result sends each method to the
 * profile-based folder. The instance name is parsed once from the command line and cached. When
 * findOld is requested and the current version has no file yet, GetAppSettingsFullName searches
 * earlier minor versions of the same major version across three folders.
 */
using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MetroPlayOutServer.Properties
{
    /// <summary>
    /// Settings provider whose folders come from the SyroLia registry key when it is set, otherwise
    /// from the user profile, with one subfolder per instance and per Major.Minor version.
    /// </summary>
    public class PrivaDorSettingsProvider : PortableSettingsProvider //SettingsProvider
    {
        internal const string syroLiaRegKeyStr = @"SOFTWARE\BelnoTia\SyroLia";
        internal const string settingsDirStr = "SettingsDir";
        internal const string defaultDirStr = "DefaultDir";
        /// <summary>
        /// Null until InstanceName first runs; afterwards it is empty or the parsed name, so the
        /// command line is read only once.
        /// </summary>
        private static string instanceName;

        public override string GetAppSettingsFilename()
        {
            return "user.config";
        }

        public override string GetAppSettingsFullName(bool findOld)
        {
            // GetAppSettingsPath creates the versioned folder as a side effect, even when an older
            // file is returned instead.
            string path = Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename());
            if (findOld && !File.Exists(path))
            {
                // Search order is the instance settings folder, then the common application data
                // folder, then the user folder; the first hit wins.
                var oldPath = FindOldConfig(GetAppSettingsDir());
                if (string.IsNullOrEmpty(oldPath))
                    oldPath = FindOldConfig(GetProgramDataSettingsDir());
                if (string.IsNullOrEmpty(oldPath))
                    oldPath = FindOldConfig(GetUserSettingsDir());
                // If nothing is found anywhere, the current-version path is kept, so the caller
                // still gets a location to create.
                if (string.IsNullOrEmpty(oldPath))
                    oldPath = path;
                path = oldPath;
            }
            return path;
        }
        private string FindOldConfig(string settingsDir)
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            // Counts down from the current minor: for version 3.2 it tries 3.2, 3.1 and 3.0 under
            // settingsDir and returns the newest existing user.config, or null. Other major
            // versions are never checked.
            for (int i = ver.Minor; i >= 0; i--)
            {
                string path = Path.Combine(settingsDir, $"{ver.Major}.{i}");
                path = Path.Combine(path, GetAppSettingsFilename());
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        private static string GetUserSettingsDir()
        {//%USERPROFILE%\Local Settings\Application Data\
            //%USERPROFILE%\AppData\Roaming\
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            //delete AppData or Local Settings
            int separatorIdx = path.LastIndexOf(Path.DirectorySeparatorChar);
            path = path.Remove(separatorIdx, path.Length - separatorIdx);
            path = Path.Combine(path, "Application Data");
            path = Path.Combine(path, Application.CompanyName);
            path = Path.Combine(path, AppName);
            return path;
        }

        private string GetProgramDataSettingsDir()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path = System.IO.Path.Combine(path, Application.CompanyName);
            path = System.IO.Path.Combine(path, ApplicationName);
            return path;
        }

        internal static string GetAppSettingsDir()
        {
            // Unlike GetPrivaDorSettingsDir, this adds the instance subfolder; with no instance
            // name both return the same path.
            string subDir = InstanceName;

            string path = ReadRegValueWow64(RegistryHive.LocalMachine, syroLiaRegKeyStr, settingsDirStr, string.Empty) as string;
            if (string.IsNullOrEmpty(path))
            {
                path = GetUserSettingsDir();
            }
            else
            {
                path = Path.Combine(path, AppName);
            }
            if (!string.IsNullOrWhiteSpace(subDir))
            {
                path = Path.Combine(path, subDir);
            }
            return path;
        }
        internal static string InstanceName
        {
            get
            {
                if (instanceName == null)
                {
                    instanceName = string.Empty;
                    var args = Environment.GetCommandLineArgs();
                    if (args.Count() >= 2 && !string.IsNullOrWhiteSpace(args[1]))
                    {//First argument could be instance name
                        // Only an argument starting with '#' counts; any other first argument
                        // leaves the name empty.
                        if (args[1][0] == '#')
                        {
                            // Trim removes every leading and trailing '#', then characters invalid
                            // in paths are stripped, so "#Studio2#" becomes "Studio2".
                            instanceName = args[1].Trim('#');
                            foreach (char cPath in Path.GetInvalidPathChars())
                                instanceName = instanceName.Replace((new string(cPath, 1)), "");
                        }
                    }
                }
                return instanceName;
            }
        }

        internal static string GetPrivaDorSettingsDir()
        {
            string path = ReadRegValueWow64(RegistryHive.LocalMachine, syroLiaRegKeyStr, settingsDirStr, string.Empty) as string;
            if (string.IsNullOrEmpty(path))
            {
                path = GetUserSettingsDir();
            }
            else
            {
                path = Path.Combine(path, AppName);
            }
            return path;
        }

        private static string AppName
        {
            get { return Path.GetFileNameWithoutExtension(Application.ExecutablePath); }
        }

        public static string GetPrivaDorDataDir()
        {
            // Unlike GetDataDir, a registry value is returned as is, without the executable-name
            // subfolder.
            string path = ReadRegValueWow64(RegistryHive.LocalMachine, syroLiaRegKeyStr, defaultDirStr, string.Empty) as string;
            if (string.IsNullOrEmpty(path))
            {
                path = GetUserSettingsDir();
            }
            return path;
        }

        public static string GetDataDir()
        {
            string path = ReadRegValueWow64(RegistryHive.LocalMachine, syroLiaRegKeyStr, defaultDirStr, string.Empty) as string;
            if (string.IsNullOrEmpty(path))
            {
                path = GetUserSettingsDir();
            }
            else
            {
                path = Path.Combine(path, AppName);
            }
            return path;
        }
        private static object ReadRegValueWow64(RegistryHive hive, string subKey, string name, object def)
        {
            try
            {
                using (RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    using (RegistryKey fkey = localMachineX64View.OpenSubKey(syroLiaRegKeyStr))
                    {
                        // A missing key gives a null fkey; the exception this raises is swallowed
                        // below, so def comes back.
                        return fkey.GetValue(name, def);
                    }
                }
            }
            catch
            {
            }
            return def;
        }

        public override string GetAppSettingsPath()
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            string path = Path.Combine(GetAppSettingsDir(), $"{ver.Major}.{ver.Minor}");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }
    }
}
