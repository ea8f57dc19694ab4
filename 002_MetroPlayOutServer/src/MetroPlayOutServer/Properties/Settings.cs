/*
 * Typed settings of the server: each property reads or writes one named entry of
 * ApplicationSettingsBase, whose values PrivaDorSettingsProvider loads and saves. Settings.Default
 * is one synchronized instance that every caller shares. Defaults are the strings in
 * DefaultSettingValueAttribute, converted to the property type, so "05:00:00" becomes a TimeSpan
 * of five hours and "4443" becomes the int 4443. DataDir computes a fallback on each read instead
 * of returning an empty stored value, and InstanceName comes from the provider rather than from
 * the stored values.
 */
namespace MetroPlayOutServer.Properties
{
    [global::System.Configuration.SettingsProvider(typeof(PrivaDorSettingsProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Synchronized wraps the instance so reads and writes from several threads are serialized;
        /// a value set through Default is seen by every later reader.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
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
                // A null and an empty stored string both fall back, and the fallback is computed
                // on each read rather than saved, so a stored "" yields GetDataDir() every time.
                return string.IsNullOrEmpty(dataDir) ? PrivaDorSettingsProvider.GetDataDir() : dataDir;
            }
            set
            {
                // Assigning the path the getter returned stores it, and the setting then stops
                // following GetDataDir; assigning an empty string restores the fallback.
                this["DataDir"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Alarm")]
        public string AlarmTitleName
        {
            get
            {
                return ((string)(this["AlarmTitleName"]));
            }
            set
            {
                this["AlarmTitleName"] = value;
            }
        }

        /// <summary>
        /// The unboxing casts in the TimeSpan and int getters need the stored value to already be
        /// of that type; the settings base converts the default text, turning "02:00:00" into two
        /// hours.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("02:00:00")]
        public global::System.TimeSpan ScheduleTime
        {
            get
            {
                return ((global::System.TimeSpan)(this["ScheduleTime"]));
            }
            set
            {
                this["ScheduleTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("05:00:00")]
        public global::System.TimeSpan AutoLoadTime
        {
            get
            {
                return ((global::System.TimeSpan)(this["AutoLoadTime"]));
            }
            set
            {
                this["AutoLoadTime"] = value;
            }
        }

        /// <summary>
        /// Empty by default; unlike DataDir, this getter has no fallback and returns the stored
        /// string unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OnAirReportDir
        {
            get
            {
                return ((string)(this["OnAirReportDir"]));
            }
            set
            {
                this["OnAirReportDir"] = value;
            }
        }

        /// <summary>
        /// remoteUrl and remotePort are separate settings; nothing in this class joins or checks
        /// them.
        /// </summary>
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
        [global::System.Configuration.DefaultSettingValueAttribute("8080")]
        public int remotePort
        {
            get
            {
                return ((int)(this["remotePort"]));
            }
            set
            {
                this["remotePort"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("metro")]
        public string Root
        {
            get
            {
                return ((string)(this["Root"]));
            }
            set
            {
                this["Root"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string Host
        {
            get
            {
                return ((string)(this["Host"]));
            }
            set
            {
                this["Host"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4443")]
        public int localPort
        {
            get
            {
                return ((int)(this["localPort"]));
            }
            set
            {
                this["localPort"] = value;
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
        /// The line ids served, e.g. "1" or "1,2".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string MetroList
        {
            // Program splits this on ',' and runs int.Parse on each part. "1, 2" works because
            // int.Parse skips surrounding spaces, but "1,,2" or a trailing comma throws at
            // startup. A duplicate such as "1,1" creates two Metro objects for the same id.
            get
            {
                return ((string)(this["MetroList"]));
            }
            set
            {
                this["MetroList"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("localhost")]
        public string MailServer
        {
            get
            {
                return ((string)(this["MailServer"]));
            }
            set
            {
                this["MailServer"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("25")]
        public int MailPort
        {
            get
            {
                return ((int)(this["MailPort"]));
            }
            set
            {
                this["MailPort"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("metroplayout@localhost")]
        public string MailFrom
        {
            get
            {
                return ((string)(this["MailFrom"]));
            }
            set
            {
                this["MailFrom"] = value;
            }
        }

        /// <summary>
        /// MailFrom and MailTo are kept as plain text, and no address format is checked here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("operator@localhost")]
        public string MailTo
        {
            get
            {
                return ((string)(this["MailTo"]));
            }
            set
            {
                this["MailTo"] = value;
            }
        }

        /// <summary>
        /// The instance named by a first argument beginning with '#'; not stored.
        /// </summary>
        public string InstanceName
        {
            // With no scope attribute, ApplicationSettingsBase does not treat this as a setting,
            // so it is neither loaded nor saved and has no setter.
            get
            {
                return PrivaDorSettingsProvider.InstanceName;
            }
        }
    }
}
