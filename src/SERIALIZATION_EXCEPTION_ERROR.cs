/*
 * Error kinds for serialization failures, including buffer overflow, underrun and data mismatch.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum SERIALIZATION_EXCEPTION_ERROR
	{
		GENERAL = 0x00,
		OUT_OF_MEMORY,
		BUFFER_OVERFLOW,
		BUFFER_UNDERRUN,
		DATA_MISMATCH
	}
}
