/*
 * Result codes returned by IDeviceManager methods, with OK at zero.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum DEVICE_MANAGER_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_DEVICE_NOT_FOUND
	}
}
