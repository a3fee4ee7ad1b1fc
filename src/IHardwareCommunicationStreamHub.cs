namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// A stream hub that is also the handle of the hardware it runs on.
	/// </summary>
	public interface IHardwareCommunicationStreamHub : ICommunicationStreamHub, IHandle
	{
	}
}
