/*
 * Packed headers for a single image and for an image configuration.
 */
using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// With Pack = 1 the fields take 31 bytes, and m_HeaderCRC32 comes last at offset 27.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct SUDFUImageHeader
	{
		public UInt32		m_StartAddress;
		public Int32		m_Size;

		public UInt32		m_ImageCRC32;
		
		public byte			m_StorageID;
		public byte			m_Flags;

		public SVersionNumber	m_Version;

		public byte				m_NameLength;
		public UInt32			m_NameCRC32;

		public UInt32		m_HeaderCRC32;
	};

	/// <summary>
	/// Packed to 20 bytes, with m_HeaderCRC32 last at offset 16; the UInt16 m_ImageCount allows at
	/// most 65535 images.
	/// </summary>
	[Serializable, StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct SUDFUImageConfigHeader
	{
		public byte			m_InitialValue;
		public SVersionNumber	m_Version;
		public UInt16		m_ImageCount;
		public byte			m_NameLength;
		public UInt32		m_NameCRC32;
		public UInt32		m_HeaderCRC32;
	};
}
