/*
 * Two-way typed byte stream with a uint ID and separate input and output timeouts.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface ICommunicationStream : IIOStream, IOutStream, IInStream
	{
		uint StreamID { get; }

		int InputTimeout { get; set; }
		int OutputTimeout { get; set; }
	}
}
