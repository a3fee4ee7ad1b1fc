/*
 * Result codes for IFrameworkInterface calls, a result set with a CRC32 failure code, and the two
 * run modes a device reports.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum FRAMEWORK_INTERFACE_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_ANSWER_MISSING,
		ERR_ANSWER_INVALID,
		ERR_CONNECTION_CORRUPTED,
		ERR_NOT_SUPPORTED
	}

	public enum FRAMEWORK_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_CRC32_FAIL
	}

	public enum FRAMEWORK_MODE
	{
		APPLICATION = 0,
		BOOTLOADER
	}
}
