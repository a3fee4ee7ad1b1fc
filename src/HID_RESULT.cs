/*
 * HID transport result codes that keep timeouts apart from interrupted connections; zero means
 * success.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum HID_RESULT
	{
		HID_OK = 0,
		HID_ERR_GENERAL,
		HID_ERR_CONNECTION_TIMEOUT,
		HID_ERR_CONNECTION_INTERRUPTED
	}
}
