/*
 * Result codes for struct conversion, with a dedicated size mismatch code.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum STRUCT_CONVERTER_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_SIZE_MISMATCH
	}
}
