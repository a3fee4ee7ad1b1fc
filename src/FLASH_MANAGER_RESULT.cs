/*
 * Result codes for flash management: only OK at zero and a general error.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum FLASH_MANAGER_RESULT
	{
		OK = 0,
		ERR_GENERAL
	}
}
