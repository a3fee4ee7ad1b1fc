namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// A stream that is read and written, with the members of both IInStream and IOutStream.
	/// </summary>
	public interface IIOStream : IInStream, IOutStream
	{
	}
}
