/*
 * Two settings providers that keep ApplicationSettingsBase values in XML files under the common
 * application data folder rather than per user. Each learns its settings class name from the
 * context on the first GetPropertyValues call and derives its file name from it. It then loads or
 * creates, on first use, one cached XmlDocument with a settings root and a version element. Reads
 * look up settings/<name> and fall back to the property's default. Writes update or append that
 * element and then save the whole document, ignoring save failures. The two classes differ only in
 * the file name suffix.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using log4net;

namespace PrisaRix.Core
{
	public class UserlessSettingsProvider : SettingsProvider
	{
		private const string SettingsRoot = "settings";

		private const string SettingsVersion = "version";
		private const ulong VersionValue = 1;
		public const string ApplicationNameString = "UpdateService";

		/// <summary>
		/// The name supplied by the configuration system is ignored; the base is always initialized
		/// with ApplicationName, "UpdateService".
		/// </summary>
		public override void Initialize(string name, System.Collections.Specialized.NameValueCollection col)
		{
			base.Initialize(ApplicationName, col);
		}

		public override string ApplicationName
		{
			get { return ApplicationNameString; }
			// Assignments are discarded so the application name stays fixed.
			set { }
		}

		public override string Name
		{
			get { return GetType().Name; }
		}

		/// <summary>
		/// All values are written into the in-memory document first, then the document is saved
		/// once; before any GetPropertyValues call the class name is null and the file is
		/// UpdateService.settings.
		/// </summary>
		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection propvals)
		{
			foreach (SettingsPropertyValue setting in propvals) SetValue(setting);
			try
			{
				// When saving fails, the changes remain only in the cached document until a later
				// save succeeds.
				SettingsXML.Save(Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename()));
			}
			catch (Exception)
			{
				// Ignore if cant save, device cant be written to, or no permission
			}
		}

		private string GetConfigFilePath()
		{
			return GetConfigFilePath(_settingsClassName);
		}

		/// <summary>
		/// Static so code without a provider instance, such as ApplicationSettingsBaseExtension,
		/// computes the same path, e.g. class Foo gives
		/// &lt;CommonApplicationData&gt;\&lt;AppDataSubDirectory&gt;\UpdateService.Foo.settings.
		/// </summary>
		public static string GetConfigFilePath(string className)
		{
			return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
		}

		private string _settingsClassName = null;

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
			SettingsPropertyCollection props)
		{
			// The class name is captured once, from the first context seen, and kept for later
			// calls.
			if (_settingsClassName == null)
				_settingsClassName = ((System.Type) context["SettingsClassType"]).Name;

			var values = new SettingsPropertyValueCollection();
			foreach (SettingsProperty setting in props)
			{
				SettingsPropertyValue value = new SettingsPropertyValue(setting);
				// Loaded values start clean; SerializedValue holds the stored text and
				// SettingsPropertyValue deserializes it on access.
				value.IsDirty = false;
				value.SerializedValue = GetValue(setting);
				values.Add(value);
			}
			return values;
		}

		private static string GetAppSettingsPath()
		{
			// TrimEnd strips trailing backslashes so Path.Combine inserts exactly one separator
			// before the file name.
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + '\\' +
			       Constants.File.AppDataSubDirectory.TrimEnd('\\');
		}

		private static string GetAppSettingsFilename(string className)
		{
			// A null class name yields UpdateService.settings; otherwise the name is inserted,
			// e.g. UpdateService.Foo.settings.
			return ApplicationNameString + (className != null ? '.' + className : "") + ".settings";
		}

		private string GetAppSettingsFilename()
		{
			return GetAppSettingsFilename(_settingsClassName);
		}

		private XmlDocument _settingsXML = null;

		/// <summary>
		/// Built on first access and cached for the provider's lifetime, so the file is read at
		/// most once; a null XmlResolver keeps external references in the file from being resolved.
		/// </summary>
		private XmlDocument SettingsXML
		{
			get
			{
				if (_settingsXML == null)
				{
					bool fileLoaded = false;
					_settingsXML = new XmlDocument();
					_settingsXML.XmlResolver = null;
					try
					{
						String filename = GetConfigFilePath();
						if (File.Exists(filename))
						{
							_settingsXML.Load(filename);
							var versionNode = _settingsXML.SelectSingleNode(SettingsRoot + '/' + SettingsVersion);
							ulong loadedVersion;
							// The version is restamped only when it parses as a number other than
							// 1; a missing or non-numeric version is left as is.
							if (versionNode != null &&
							    !string.IsNullOrEmpty(versionNode.InnerText) &&
							    ulong.TryParse(versionNode.InnerText, out loadedVersion) &&
							    loadedVersion != VersionValue)
								UpgradeConfig(_settingsXML, loadedVersion);
							// Stays false when loading throws, so the block below builds a fresh
							// document instead.
							fileLoaded = true;
						}
					}
					catch (Exception ex)
					{
						Log.Error(string.Format("Can't load settings file {0}", GetAppSettingsFilename()), ex);
					}
					// Fresh document: XML declaration, a settings root, and a version element
					// holding 1.
					if (!fileLoaded)
					{
						XmlDeclaration dec = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", String.Empty);
						_settingsXML.AppendChild(dec);
						XmlNode root = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, "");
						_settingsXML.AppendChild(root);
						var ver = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, "");
						ver.InnerText = VersionValue.ToString();
						root.AppendChild(ver);
					}
				}
				return _settingsXML;
			}
		}

		/// <summary>
		/// Writes the current version number into the existing version element.
		/// </summary>
		private static void UpgradeConfig(XmlNode settingsXML, ulong loadedVersion)
		{
			var versionNode = settingsXML.SelectSingleNode(SettingsRoot + '/' + SettingsVersion);
			versionNode.InnerText = VersionValue.ToString();
		}

		private string GetValue(SettingsProperty setting)
		{
			string ret = null;
			try
			{
				// The setting name is used directly as an XPath step under the root.
				var val = SettingsXML.SelectSingleNode(SettingsRoot + '/' + setting.Name);
				if (val != null)
					ret = val.InnerText;
			}
			catch (Exception ex)
			{
				Log.Error(
					string.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName,
						setting.Name), ex);
			}
			// A missing element and a lookup error both fall back to the default value as text, or
			// an empty string when there is no default.
			if (ret == null)
				ret = setting.DefaultValue != null ? setting.DefaultValue.ToString() : "";

			return ret;
		}

		private void SetValue(SettingsPropertyValue propVal)
		{
			XmlElement val;
			try
			{
				// A lookup that throws is treated as not found, so a new element is created below.
				val = (XmlElement) SettingsXML.SelectSingleNode(SettingsRoot + '/' + propVal.Name);
			}
			catch (Exception)
			{
				// Ignore if cant save, device cant be written to, or no permission
				val = null;
			}
			if (val != null)
				val.InnerText = Convert.ToString(propVal.SerializedValue);
			else
			{
				val = SettingsXML.CreateElement(propVal.Name);
				val.InnerText = Convert.ToString(propVal.SerializedValue);

				// Appends under the settings root, which both the loaded and the freshly built
				// documents contain.
				SettingsXML.SelectSingleNode(SettingsRoot).
					AppendChild(val);
			}
		}

		private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();
	}

	/// <summary>
	/// Same logic as UserlessSettingsProvider, but it writes to .Persistent.settings files, so
	/// values for the same class live in a separate file.
	/// </summary>
	public class UserlessSettingsProviderPersistent : SettingsProvider
	{
		private const string SettingsRoot = "settings";

		private const string SettingsVersion = "version";
		private const ulong VersionValue = 1;
		public const string ApplicationNameString = "UpdateService";

		public override void Initialize(string name, System.Collections.Specialized.NameValueCollection col)
		{
			base.Initialize(ApplicationName, col);
		}

		public override string ApplicationName
		{
			get { return ApplicationNameString; }
			set { }
		}

		public override string Name
		{
			get { return GetType().Name; }
		}

		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection propvals)
		{
			foreach (SettingsPropertyValue setting in propvals) SetValue(setting);
			try
			{
				// Save failures are ignored here too; the cached document keeps the new values.
				SettingsXML.Save(Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename()));
			}
			catch (Exception)
			{
				// Ignore if cant save, device cant be written to, or no permission
			}
		}

		private string GetConfigFilePath()
		{
			return GetConfigFilePath(_settingsClassName);
		}

		public static string GetConfigFilePath(string className)
		{
			return Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename(className));
		}

		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
			SettingsPropertyCollection props)
		{
			// Captures the class name on first use; until then the file name has no class part.
			if (_settingsClassName == null)
				_settingsClassName = ((System.Type)context["SettingsClassType"]).Name;

			var values = new SettingsPropertyValueCollection();
			foreach (SettingsProperty setting in props)
			{
				SettingsPropertyValue value = new SettingsPropertyValue(setting);
				value.IsDirty = false;
				value.SerializedValue = GetValue(setting);
				values.Add(value);
			}
			return values;
		}

		private static string GetAppSettingsPath()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + '\\' +
				   Constants.File.AppDataSubDirectory.TrimEnd('\\');
		}

		private static string GetAppSettingsFilename(string className)
		{
			// Example: class Foo gives UpdateService.Foo.Persistent.settings; a null name gives
			// UpdateService.Persistent.settings.
			return ApplicationNameString + (className != null ? '.' + className : "") + ".Persistent.settings";
		}

		private string GetAppSettingsFilename()
		{
			return GetAppSettingsFilename(_settingsClassName);
		}

		private XmlDocument _settingsXML = null;

		private XmlDocument SettingsXML
		{
			get
			{
				if (_settingsXML == null)
				{
					bool fileLoaded = false;
					_settingsXML = new XmlDocument();
					// Cached after the first access; a null XmlResolver leaves external references
					// in the file unresolved.
					_settingsXML.XmlResolver = null;
					try
					{
						String filename = GetConfigFilePath();
						if (File.Exists(filename))
						{
							_settingsXML.Load(filename);
							var versionNode = _settingsXML.SelectSingleNode(SettingsRoot + '/' + SettingsVersion);
							ulong loadedVersion;
							// Same rule as the other provider: only a parsed version other than 1
							// is restamped.
							if (versionNode != null &&
								!string.IsNullOrEmpty(versionNode.InnerText) &&
								ulong.TryParse(versionNode.InnerText, out loadedVersion) &&
								loadedVersion != VersionValue)
								UpgradeConfig(_settingsXML, loadedVersion);
							fileLoaded = true;
						}
					}
					catch (Exception ex)
					{
						Log.Error(string.Format("Can't load settings file {0}", GetAppSettingsFilename()), ex);
					}
					if (!fileLoaded)
					{
						XmlDeclaration dec = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", String.Empty);
						_settingsXML.AppendChild(dec);
						XmlNode root = _settingsXML.CreateNode(XmlNodeType.Element, SettingsRoot, "");
						_settingsXML.AppendChild(root);
						var ver = _settingsXML.CreateNode(XmlNodeType.Element, SettingsVersion, "");
						ver.InnerText = VersionValue.ToString();
						root.AppendChild(ver);
					}
				}
				return _settingsXML;
			}
		}

		private static void UpgradeConfig(XmlNode settingsXML, ulong loadedVersion)
		{
			var versionNode = settingsXML.SelectSingleNode(SettingsRoot + '/' + SettingsVersion);
			versionNode.InnerText = VersionValue.ToString();
		}

		private string GetValue(SettingsProperty setting)
		{
			string ret = null;
			try
			{
				var val = SettingsXML.SelectSingleNode(SettingsRoot + '/' + setting.Name);
				if (val != null)
					ret = val.InnerText;
			}
			catch (Exception ex)
			{
				Log.Error(
					string.Format("Attempt to get serialized value of '{0}:{1}'", _settingsClassName,
						setting.Name), ex);
			}
			// Falls back to the default value's text, or empty when there is no default.
			if (ret == null)
				ret = setting.DefaultValue != null ? setting.DefaultValue.ToString() : "";

			return ret;
		}

		private void SetValue(SettingsPropertyValue propVal)
		{
			XmlElement val;
			try
			{
				val = (XmlElement)SettingsXML.SelectSingleNode(SettingsRoot + '/' + propVal.Name);
			}
			catch (Exception)
			{
				// Ignore if cant save, device cant be written to, or no permission
				val = null;
			}
			// Existing elements are overwritten in place; absent ones are appended under the root.
			if (val != null)
				val.InnerText = Convert.ToString(propVal.SerializedValue);
			else
			{
				val = SettingsXML.CreateElement(propVal.Name);
				val.InnerText = Convert.ToString(propVal.SerializedValue);

				SettingsXML.SelectSingleNode(SettingsRoot).
					AppendChild(val);
			}
		}

		private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();
		/// <summary>
		/// Null until the first GetPropertyValues call supplies the settings class type.
		/// </summary>
		private string _settingsClassName;
	}
}
