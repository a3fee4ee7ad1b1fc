/*
 * Settings file opened from and written to paths, exposing a root CXMLSettingsSection.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ISettingsFile
	{
		CXMLSettingsSection RootSection { get; }

		SETTINGS_RESULT Open(string p_FilePathName);
		SETTINGS_RESULT Write(string p_FilePathName);
	}
}
