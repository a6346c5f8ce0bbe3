/*
 * Finds a settings object's file path by taking its settings class name from the context and
 * passing it to UserlessSettingsProvider.
 */
using System.Configuration;
using PrisaRix.Core;

namespace PrisaRix.WindowsService
{
	public static class ApplicationSettingsBaseExtension
	{
		public static string GetConfigFilePath(this ApplicationSettingsBase obj)
		{
			var type = (System.Type) obj.Context["SettingsClassType"];
			return UserlessSettingsProvider.GetConfigFilePath(type.Name);
		}
	}
}
