/*
 * Connection state and result codes for device interfaces; CLOSED and OK are the zero-valued
 * defaults.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum DEVICE_CONNECTION_STATE
	{
		CLOSED = 0,
		OPEN
	}

	public enum DEVICE_INTERFACE_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_OPEN_FAIL
	}
}
