using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
	/// <summary>
	/// Provides Factory-methods for creating a message-object from a data-stream.
	/// 
	///  +---------+---------+--------------+-------
	///  | type    | size    |   payload    |   ..
	///  | 2 byte  | 2 byte  |    n byte    |
	///  +---------+---------+--------------+-------
	/// </summary>
	public class CMultiChannelMessageFactory: CMessageFactory
	{		
		/// <summary>
		///  Method initializes the factory
		/// </summary>
		/// <returns>
		///  Returns MESSAGE_FACTORY_RESULT.OK
		/// </returns>
		public MESSAGE_FACTORY_RESULT Create()
		{
			// No state to prepare; always succeeds.
			return MESSAGE_FACTORY_RESULT.OK;
		}

		/// <summary>
		/// Creates an message object.
		/// </summary>
		public override MESSAGE_FACTORY_RESULT CreateMessageObject(
			UInt16 p_MessageType, 
			out CMessage p_Message)
		{
			p_Message = null;

			// DATA is the payload message built by CMultiChannelMessage.Create; every other type
			// yields ERR_UNKNOWN_TYPE and a null message.
			if (p_MessageType == (UInt16)MULTI_CHANNEL_MESSAGE_TYPE.DATA)
			{
				p_Message = new CMultiChannelMessage();
			}
			else
			{
				return MESSAGE_FACTORY_RESULT.ERR_UNKNOWN_TYPE;
			}

			return MESSAGE_FACTORY_RESULT.OK;
		}
	}
}
