/*
 * Keeps settings as child elements of one XML root beside the executable: each read loads the file
 * anew and fills only the settings it finds, and each save rewrites the whole file from the values
 * given.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MetroPlayOutReport.Properties
{
	/// <summary>
	/// Settings provider that keeps every setting in one XML file,
	/// &lt;Settings&gt;&lt;name&gt;value&lt;/name&gt;...&lt;/Settings&gt;. Settings missing from the file keep
	/// their defaults. Values are read from GetAppSettingsFullName(true), which may be an older
	/// version's file, and written to GetAppSettingsFullName(false).
	/// </summary>
	public class PortableSettingsProvider : SettingsProvider
	{
		private const string rootName = "Settings";

		public override string ApplicationName
		{
			// The name follows the executable, so renaming the program changes the settings file
			// it uses; assignments are ignored.
			get => Path.GetFileNameWithoutExtension(Application.ExecutablePath);
			set { }
		}

		public override void Initialize(string name, NameValueCollection config)
		{
			base.Initialize(string.IsNullOrEmpty(name) ? GetType().Name : name, config);
		}

		public virtual string GetAppSettingsFilename() => ApplicationName + ".settings";

		public virtual string GetAppSettingsPath() => Path.GetDirectoryName(Application.ExecutablePath);

		/// <summary>
		/// findOld is not used here, so reading and writing get the same path unless a subclass
		/// overrides this.
		/// </summary>
		public virtual string GetAppSettingsFullName(bool findOld) => Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename());

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
		{
			var fileName = GetAppSettingsFullName(true);
			var root = File.Exists(fileName) ? XDocument.Load(fileName).Root : null;
			var values = new SettingsPropertyValueCollection();
			foreach (SettingsProperty property in collection)
			{
				var value = new SettingsPropertyValue(property);
				var element = root?.Element(property.Name);
				if (element != null)
				{
					value.SerializedValue = element.Value;
				}
				// Freshly read values are marked unchanged, so loading alone never counts as a
				// modification.
				value.IsDirty = false;
				values.Add(value);
			}
			return values;
		}

		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
		{
			// Values are written as invariant-culture text, e.g. the int 4443 becomes "4443",
			// which is the text read back as SerializedValue.
			new XElement(rootName, collection.Cast<SettingsPropertyValue>()
					.Select(v => new XElement(v.Name, TypeDescriptor.GetConverter(v.Property.PropertyType).ConvertToInvariantString(v.PropertyValue))))
				.Save(GetAppSettingsFullName(false));
		}
	}
}
