/*
 * Builds a message from a received buffer in two passes. The common header is read first to learn
 * the type, and the subclass's CreateMessageObject then supplies an object for that type, which
 * deserializes the whole buffer again.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// CMessageFactory
	/// </summary>
	public abstract class CMessageFactory: IMessageFactory
	{
		/// <summary>
		/// Creates a new message object from the given buffer.
		/// </summary>
		public MESSAGE_FACTORY_RESULT CreateMessage(
			out CMessage p_Message, 
			IDynamicBuffer p_Buffer)
		{
			CMessage Prototype = new CMessage();
			if (Prototype.Deserialize(p_Buffer) != MESSAGE_RESULT.OK)
			{
				p_Message = null;
				return MESSAGE_FACTORY_RESULT.ERR_GENERAL;
			}
		
			MESSAGE_FACTORY_RESULT status = CreateMessageObject(Prototype.GetMessageType(), out p_Message);

			if (status == MESSAGE_FACTORY_RESULT.OK)
			{
				if (p_Message.Deserialize(p_Buffer) != MESSAGE_RESULT.OK)
				{
					p_Message = null;
					return MESSAGE_FACTORY_RESULT.ERR_GENERAL;
				}
			}

			// A non-OK status from CreateMessageObject is returned unchanged.
			return status;
		}

		public abstract MESSAGE_FACTORY_RESULT CreateMessageObject(
			UInt16 p_MessageType, 
			out CMessage p_Message);
	}
}
