/*
 * Reads and writes sets of byte images keyed by uint, one array per key.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IFileConverter
	{
		FILE_CONVERTER ReadFormFile(string p_Filename, out Dictionary<uint, byte[]> p_Images);
		FILE_CONVERTER WriteToFile(string p_Filename, Dictionary<uint, byte[]> p_Images);
	}
}
