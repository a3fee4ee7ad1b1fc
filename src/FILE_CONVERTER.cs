/*
 * Result codes returned by IFileConverter reads and writes, with OK at zero.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum FILE_CONVERTER
	{
		OK = 0,
		ERR_GENERAL,
		ERR_FILE_NOT_FOUND,
		ERR_READ,
		ERR_WRITE,
		ERR_INVALID_FORMAT,
		ERR_DATA_CORRUPTED
	}
}
