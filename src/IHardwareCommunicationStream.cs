namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// A communication stream that is also the handle of the hardware it runs on.
	/// </summary>
	public interface IHardwareCommunicationStream : ICommunicationStream, IHandle
	{
	}
}
