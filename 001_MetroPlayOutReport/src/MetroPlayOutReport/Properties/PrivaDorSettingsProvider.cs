using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MetroPlayOutReport.Properties
{
	/// <summary>
	/// Settings provider that resolves the folder for user.config from a registry value, the
	/// command line and the assembly version, and falls back to the current user's profile folder.
	/// </summary>
	public class PrivaDorSettingsProvider : PortableSettingsProvider
	{
		internal const string slCommonRegKeyStr = @"SOFTWARE\PrivaDor-NSK\SLCommon";
		internal const string settingsDirStr = "SettingsDir";
		internal const string defaultDirStr = "DefaultDir";

		public override string GetAppSettingsFilename()
		{
			return "user.config";
		}

		public override string GetAppSettingsFullName(bool findOld)
		{
			string result = Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename());
			// Without findOld the current-version path is returned even if no file exists there
			// yet, so a new config is written to it.
			if (!findOld || File.Exists(result))
			{
				return result;
			}
			// ищем в других местах
			var allUserDir = GetAppSettingsDir();
			// Search order: the shared settings folder, then ProgramData, then the user profile;
			// the first existing file wins.
			result = FindOldConfig(allUserDir);
			if (string.IsNullOrEmpty(result))
			{
				// просматриваем рекомендуемый для хранения данных папки (всех пользователей)
				result = FindOldConfig(GetProgramDataSettingsDir());
			}
			if (string.IsNullOrEmpty(result))
			{
				// просматриваем папку (текущего пользователя)
				result = FindOldConfig(GetUserSettingsDir());
			}
			if (string.IsNullOrEmpty(result))
			{
				// No older file was found anywhere, so the current-version path is used.
				result = Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename());
			}
			return result;
		}

		private string FindOldConfig(string settingsDir)
		{
			var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			string result = null;
			// если текущий файл настроек отсутствует, попробуем найти предыдущий
			for (int i = version.Minor; i >= 0; i--)
			{
				// Only the current major version is searched, from the current minor down to 0.
				// For version 3.2 it checks "3.2", "3.1" and "3.0", and a 2.x folder is never
				// found.
				result = Path.Combine(settingsDir, version.Major + "." + i);
				result = Path.Combine(result, GetAppSettingsFilename());
				if (File.Exists(result))
					return result;
			}
			// Returns null when no version folder holds the file; callers test it with
			// IsNullOrEmpty.
			return default;
		}

		/// <summary>
		/// папка настроек для текущего пользователя
		/// </summary>
		/// <returns></returns>
		private static string GetUserSettingsDir()
		{
			string result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			// этот дурацкий путь "<Users>\<USERNAME>\Documents" => "<Users>\<USERNAME>\", то есть папка Documents удаляется
			int iLast = result.LastIndexOf(Path.DirectorySeparatorChar);
			// Assumes the Documents path contains a separator; if it did not, LastIndexOf would
			// return -1 and Remove would throw.
			result = result.Remove(iLast, result.Length - iLast);

			result = Path.Combine(result, "Application Data");
			result = Path.Combine(result, Application.CompanyName);
			result = Path.Combine(result, AppName);
			return result;
		}

		private string GetProgramDataSettingsDir()
		{
			return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Application.CompanyName), ApplicationName);
		}

		/// <summary>
		/// папка настроек для всех пользователей
		/// </summary>
		/// <returns></returns>
		internal static string GetAppSettingsDir()
		{
			// Подпапка настроек для данного компьютера - задается ключом "#" в параметрах запуска
			string splitConfigDir = string.Empty;
			var args = Environment.GetCommandLineArgs();
			// Only the first real argument is checked, and it must start with '#'. For example
			// "#PC1" gives the subfolder "PC1".
			if (Enumerable.Count(args) >= 2 && !string.IsNullOrWhiteSpace(args[1]) && args[1][0] == '#')
			{
				// Trim removes '#' from both ends, so "#PC1#" also gives "PC1".
				splitConfigDir = args[1].Trim('#');
				var invChars = System.IO.Path.GetInvalidPathChars();
				// удалим недопустимые символы
				foreach (var sym in invChars)
				{
					splitConfigDir = splitConfigDir.Replace(sym.ToString(), "");
				}
			}

			// папка конфигурации для хранения данных, одна для всех пользователей
			string result = ReadRegValueWow64(RegistryHive.LocalMachine, slCommonRegKeyStr, settingsDirStr, string.Empty) as string;
			// An empty or missing registry value, or a failed registry read, falls back to the
			// per-user folder.
			if (string.IsNullOrEmpty(result))
			{
				result = GetUserSettingsDir();
			}
			else
			{
				// папка настроек
				result = Path.Combine(result, AppName);
			}
			// An argument made only of '#' or invalid characters leaves an empty name, and no
			// subfolder is added.
			if (!string.IsNullOrWhiteSpace(splitConfigDir))
			{
				// подпапка настроек для конкретного компьютера
				result = Path.Combine(result, splitConfigDir);
			}
			return result;
		}

		/// <summary>
		/// папка для хранения конфигурационных файлов
		/// </summary>
		/// <returns></returns>
		internal static string GetPrivaDorSettingsDir()
		{
			// папка для хранения конфигурационных файлов
			string result = ReadRegValueWow64(RegistryHive.LocalMachine, slCommonRegKeyStr, settingsDirStr, string.Empty) as string;
			if (string.IsNullOrEmpty(result))
			{
				result = GetUserSettingsDir();
			}
			else
			{
				// папка настроек
				result = Path.Combine(result, AppName);
			}
			return result;
		}

		private static string AppName
		{
			get
			{
				return Path.GetFileNameWithoutExtension(Application.ExecutablePath);
			}
		}
		/// <summary>
		/// папка для хранения данных по умолчанию, а другие папки задаются в конфигурационном файле
		/// </summary>
		/// <returns></returns>
		public static string GetPrivaDorDataDir()
		{
			// папка для хранения данных по умолчанию, а другие папки задаются в конфигурационном файле
			string defaultDataDir = ReadRegValueWow64(RegistryHive.LocalMachine, slCommonRegKeyStr, defaultDirStr, string.Empty) as string;
			if (string.IsNullOrEmpty(defaultDataDir))
			{
				defaultDataDir = GetUserSettingsDir();
			}
			return defaultDataDir;
		}
		/// <summary>
		/// папка для хранения данных приложения с заданным именем по умолчанию, а другие папки задаются в конфигурационном файле
		/// </summary>
		/// <returns></returns>
		public static string GetDataDir()
		{
			// папка для хранения данных по умолчанию, а другие папки задаются в конфигурационном файле
			string defaultDataDir = ReadRegValueWow64(RegistryHive.LocalMachine, slCommonRegKeyStr, defaultDirStr, string.Empty) as string;
			if (string.IsNullOrEmpty(defaultDataDir))
			{
				defaultDataDir = GetUserSettingsDir();
			}
			else
			{
				// папка данных приложения
				defaultDataDir = Path.Combine(defaultDataDir, AppName);
			}
			return defaultDataDir;
		}

		private static object ReadRegValueWow64(RegistryHive hive, string subKey, string name, object def)
		{
			// Always reads the 64-bit registry view, so a 32-bit process sees the same key as a
			// 64-bit one. Any failure, including a missing key, returns def.
			try
			{
				// The subKey argument is not used; the key read is always slCommonRegKeyStr.
				using (var rkBase = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
				using (var rkData = rkBase.OpenSubKey(slCommonRegKeyStr, false))
					return rkData.GetValue(name, def);
			}
			catch
			{
				return def;
			}
		}

		public override string GetAppSettingsPath()
		{
			var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			// Settings go in a Major.Minor folder, for example "<dir>\3.2"; the build and revision
			// numbers do not split them.
			var result = Path.Combine(GetAppSettingsDir(), version.Major + "." + version.Minor);
			if (!Directory.Exists(result))
			{
				Directory.CreateDirectory(result);
			}
			return result;
		}
	}

}
