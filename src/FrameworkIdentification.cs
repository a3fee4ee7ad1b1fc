/*
 * Function, result and information codes for device identification; IFrameworkIdentification takes
 * the information codes and returns the result codes.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum FRAMEWORK_IDENTIFICATION_FUNCTION
	{
		GET_RUN_MODE = 0x00,
		START_BOOTLOADER,
		GET_INFORMATION,
		SET_INFORMATION,
		/// <summary>
		/// COUNT follows the last function, so its value, 4, equals the number of functions.
		/// </summary>
		COUNT
	}

	public enum FRAMEWORK_IDENTIFICATION_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_INVALID_PARAMETER,
		ERR_NOT_SUPPORTED,
		ERR_ALLOCATION_FAIL
	}

	public enum FRAMEWORK_INFORMATION
	{
		DEVICE_GROUP = 0x00,
		FIRMWARE_VERSION,
		SERIAL,
		UNIQUE_ID
	}
}
