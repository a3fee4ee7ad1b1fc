/*
 * Section of a path-addressed settings tree: subsections and typed values are fetched and stored
 * by path string, each call returning a SETTINGS_RESULT, and GetValue returns the section's own
 * value as a string.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ISettingsSection
	{
		/// <summary>
		/// GetSection yields one section and GetSections an array, both addressed with the same
		/// path form.
		/// </summary>
		SETTINGS_RESULT GetSection(string p_Path, out ISettingsSection p_Section);
		SETTINGS_RESULT GetSections(string p_Path, out ISettingsSection[] p_Sections);

		SETTINGS_RESULT GetSetting(string p_Path, out List<string> p_Value);

		SETTINGS_RESULT GetSetting(string p_Path, out string p_Value);

		SETTINGS_RESULT GetSetting(string p_Path, out int p_Value);
		SETTINGS_RESULT GetSetting(string p_Path, out uint p_Value);
		/// <summary>
		/// A byte getter exists here, but the setters below have no byte overload.
		/// </summary>
		SETTINGS_RESULT GetSetting(string p_Path, out byte p_Value);

		SETTINGS_RESULT GetSetting(string p_Path, out short p_Value);
		SETTINGS_RESULT GetSetting(string p_Path, out ushort p_Value);
		
		SETTINGS_RESULT GetSetting(string p_Path, out float p_Value);
		SETTINGS_RESULT GetSetting(string p_Path, out double p_Value);

		/// <summary>
		/// CVersionNumber can be read but has no setter, while CMeanValue can only be set.
		/// </summary>
		SETTINGS_RESULT GetSetting(string p_Path, out CVersionNumber p_Value);
	
		SETTINGS_RESULT SetSetting(string p_Path, string  p_Value);

		SETTINGS_RESULT SetSetting(string p_Path, int     p_Value);
		SETTINGS_RESULT SetSetting(string p_Path, uint    p_Value);

		SETTINGS_RESULT SetSetting(string p_Path, short   p_Value);
		SETTINGS_RESULT SetSetting(string p_Path, ushort  p_Value);

		SETTINGS_RESULT SetSetting(string p_Path, float   p_Value);
		SETTINGS_RESULT SetSetting(string p_Path, double  p_Value);

		SETTINGS_RESULT SetSetting(string p_Path, CMeanValue p_Value);

		string GetValue();
	}
}
