/*
 * Openable hardware handle with a string ID and description; Open reports failure through
 * HARDWARE_STREAM_RESULT.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IHandle
	{
		HARDWARE_STREAM_RESULT Open();
		void Close();

		bool IsOpen { get; }

		String ID { get; }
		String Description { get; }
	}
}
