/*
 * Message type, sizing and timing constants, and control flags for multiplexed streams.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum MULTI_CHANNEL_MESSAGE_TYPE : ushort
	{
		DATA = 0x1
	};

	internal enum MULTI_STREAM_CONFIG
	{
		MESSAGE_SIZE = 16,
		ERROR_COUNT_MAX = 5,
		/// <summary>
		/// 16 * 5 gives a payload size of 80.
		/// </summary>
		PAYLOAD_SIZE = ( MESSAGE_SIZE * 5 ),
		RECEIVE_TIMEOUT = -1,
		ACK_TIMEOUT = 500
	}

	internal enum MULTI_STREAM_CONTROL_FLAG : byte
	{
		/// <summary>
		/// These are single-bit flags, so several can be combined in one byte.
		/// </summary>
		ACK = 0x01,
		NACK = 0x02,
		SYNC = 0x04,
		CORRUPTED = 0x08
	}
}
