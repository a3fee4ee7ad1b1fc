namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    /// <summary>This class implements a factory for messages.</summary>
    public class CFrameworkMessageFactory : CMessageFactory
    {
        /// <summary>Creates this message factory.</summary>
        /// <returns>MESSAGE_FACTORY_RESULT.OK on success.</returns>
        public MESSAGE_FACTORY_RESULT Create()
        {
            return MESSAGE_FACTORY_RESULT.OK;
        }


        /// <summary>Create a new message object.</summary>
        /// <param name="p_MessageType">The message to create.</param>
        /// <param name="p_Message">The message object created.</param>
        /// <returns>MESSAGE_FACTORY_RESULT.OK on success.</returns>
        public override MESSAGE_FACTORY_RESULT CreateMessageObject(UInt16 p_MessageType, out CMessage p_Message)
        {
            // REQUEST, ACK and NACK share the command layout; only DATA carries a payload.
            switch ((FRAMEWORK_TYPE)p_MessageType)
            {
                case FRAMEWORK_TYPE.REQUEST:
                case FRAMEWORK_TYPE.ACK:
                case FRAMEWORK_TYPE.NACK:
                    p_Message    = new CFrameworkMessageCommand();
                    break;
                case FRAMEWORK_TYPE.DATA:
                    p_Message    = new CFrameworkMessageData();
                    break;
                default:
                    // Unknown types yield null so the caller can reject the message.
                    p_Message    = null;
                    return MESSAGE_FACTORY_RESULT.ERR_UNKNOWN_TYPE;
            }

            return MESSAGE_FACTORY_RESULT.OK;
        }
    }
}
