/*
 * Result codes for part number handling, with OK at zero.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum PART_NUMBER_RESULT
	{
		OK = 0,
		ERR_INVALID_PARAM
	}
}
