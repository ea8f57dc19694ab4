/*
 * Typed accessors for four user-scoped settings, all held by one synchronized shared instance and
 * persisted through the provider named in the attribute.
 */
namespace MetroPlayOutReport.Properties
{
	[global::System.Configuration.SettingsProvider(typeof(PrivaDorSettingsProvider))]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
	{

		/// <summary>
		/// Synchronized wraps the instance so the shared Default can be used from several threads.
		/// </summary>
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("http://localhost")]
		public string remoteUrl
		{
			get
			{
				return ((string)(this["remoteUrl"]));
			}
			set
			{
				this["remoteUrl"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("4443")]
		public int remotePort
		{
			get
			{
				// The stored value is unboxed as int, so a stored value of any other type throws
				// InvalidCastException.
				return ((int)(this["remotePort"]));
			}
			set
			{
				this["remotePort"] = value;
			}
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("4")]
		public int TraceLevel
		{
			get
			{
				return ((int)(this["TraceLevel"]));
			}
			set
			{
				this["TraceLevel"] = value;
			}
		}

		/// <summary>
		/// Empty means PrivaDorSettingsProvider.GetDataDir().
		/// </summary>
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("")]
		public string DataDir
		{
			get
			{
				var dataDir = (string)(this["DataDir"]);
				// A null value falls back the same way as an empty one; the setter stores what it
				// gets, so an empty string is kept and resolved again on each read.
				return string.IsNullOrEmpty(dataDir) ? PrivaDorSettingsProvider.GetDataDir() : dataDir;
			}
			set
			{
				this["DataDir"] = value;
			}
		}
	}
}
