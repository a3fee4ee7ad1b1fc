/*
 * Result codes for settings files and sections, with OK at zero.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum SETTINGS_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_INVALID_PARAM,
		ERR_FILE_NOT_FOUND,
		ERR_SECTION_NOT_FOUND,
		ERR_INVALID_SETTINGS_FORMAT
	}
}
