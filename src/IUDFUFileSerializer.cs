/*
 * Builds a CUDFUFileImageConfig from a file or an in-memory byte array, and writes one back only
 * to a file.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IUDFUFileSerializer
	{
		UDFU_FILE_RESULT ReadFromFile(string p_Filename, out CUDFUFileImageConfig p_FileImageConfig);
		UDFU_FILE_RESULT ReadFromBinary(byte[] p_Binary, out CUDFUFileImageConfig p_FileImageConfig);

		UDFU_FILE_RESULT WriteToFile(string p_Filename, CUDFUFileImageConfig p_FileImageConfig);
	}
}
