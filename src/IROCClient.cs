/*
 * Stream-based client that connects, loads server objects, registers local ones, selects one by
 * ushort ID, and acquires or releases communication.
 */
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IROCClient : ICommunicationStream
	{
		bool TryConnect();
		void ReloadServerObjects();

		List<IROCObject> GetObjects();

		void RegisterObject(IROCClientObject p_pROCObject);

		void SelectObject(ushort p_ServerObjectID);

		void AcquireCommunication(int p_Timeout);
		void ReleaseCommunication();
	}
}
