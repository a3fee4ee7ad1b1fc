/*
 * Result codes for device description work; OK is zero, so a default value reads as success.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum DEVICE_DESCRIPTION_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_PARSE
	}
}
