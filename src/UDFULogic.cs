/*
 * Outcomes of matching a file to a device, result codes for file serialization, and a packed
 * binary file header.
 */
using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum UDFU_FILE_DEVICE_MATCH
	{
		NONE = 0,
		UNKNOWN,
		MATCH_EXACTLY,
		MATCH_MEMORY,
		MATCH_GROUP,
		ERR_WRITE_PROTECTED,
		ERR_SIZE_MISMATCH,
		ERR_STORAGE_INVALID,
		ERR_DEVICE_INVALID
	}

	public enum UDFU_FILE_RESULT
	{
		OK = 0,
		ERR_GENERAL,
		ERR_INVALID_FILENAME,
		ERR_READ,
		ERR_WRITE,
		ERR_DATA_CORRUPTED,
		ERR_VERSION_INVALID
	}

	/// <summary>
	/// Pack = 1 makes this header exactly 8 bytes: an Int32 size followed by a UInt32 CRC32.
	/// </summary>
	[Serializable, StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct SUDFUBinaryFileHeader
	{
		public Int32	m_Size;
		public UInt32	m_CRC32;
	}
}
