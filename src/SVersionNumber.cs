/*
 * Four-part version number kept as a packed struct.
 */
using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// With Pack = 1, four UInt16 fields take exactly 8 bytes and have no padding.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct SVersionNumber
    {
        public UInt16 m_Major;
        public UInt16 m_Minor;
        public UInt16 m_Sub;
        public UInt16 m_Build;
    };
}
