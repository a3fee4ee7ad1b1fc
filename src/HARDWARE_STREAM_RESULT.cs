/*
 * Result codes for IHandle.Open, including a dedicated open-failure code.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum HARDWARE_STREAM_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_OPEN_FAILED
	}
}
