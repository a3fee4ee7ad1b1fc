/*
 * Error kinds for stream I/O failures, from send and receive through buffer overflow and underrun.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{	
	public enum IO_EXCEPTION_ERROR
	{
		GENERAL = 0x00,
		SEND,
		RECV,
		CLOSED,
		ALLOCATION_FAIL,
		OUT_OF_MEMORY,
		BUFFER_OVERFLOW,
		BUFFER_UNDERRUN
	}
}
