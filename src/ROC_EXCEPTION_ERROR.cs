/*
 * Error kinds for ROC object failures such as equal names or unknown objects.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum ROC_EXCEPTION_ERROR
	{
		GENERAL = 0x00,
		OBJECT_EQUAL_NAME,
		OBJECT_RENAME,
		OBJECT_UNKNOWN
	}
}
