/*
 * Speaks a request/acknowledge protocol with a device over one communication channel acquired from
 * a protocol object. Create must succeed first: it acquires the channel, installs the factory that
 * turns received type codes into command or data messages, sets the receive timeout and prepares
 * the shared CRC-32. Each public operation drains stale messages, sends a REQUEST command through
 * ExchangeRequest and checks the ACK code; ReadData and WriteData then move one data message.
 * ExchangeMessage does the sending, receiving, CRC checking and retrying that all of them rely on.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;


    /// <summary>Implementation of the framework interface on a communication channel.</summary>
    public class CFrameworkInterface : IFrameworkInterface
    {
        /// <summary>
        /// One CRC-32 object is used both for building outgoing messages and for verifying received
        /// ones, so it must be created in Create before any exchange.
        /// </summary>
        private CCRC32 m_Crc                                        = new CCRC32();
        private CFrameworkMessageFactory m_MessageFactory             = new CFrameworkMessageFactory();

        /// <summary>
        /// The number of failures ExchangeMessage tolerates; the sixth failure ends the exchange
        /// (see the loop there).
        /// </summary>
        private const uint MAX_ERROR                                = 5;
        /// <summary>
        /// Receive timeout applied in Create and restored after each drain in
        /// SynchronizeConnection.
        /// </summary>
        private const UInt16 CHANNEL_TIMEOUT                        = 500;
        private const UInt16 CHANNEL_ID                             = 65535;

        /// <summary>
        /// Null until Create has acquired it; every other method uses it without a check, so Create
        /// must succeed first.
        /// </summary>
        private ICommunicationChannel m_Channel;

        /// <summary>Creates the framework interface.</summary>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        public FRAMEWORK_INTERFACE_RESULT Create(IProtocol p_Protocol)
        {
            if (p_Protocol == null)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }

            if (p_Protocol.AcquireCommunicationChannel(CHANNEL_ID, out m_Channel) != PROTOCOL_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }

            // The factory is made ready before it is attached, because the channel uses it to
            // build the message object for each received type code.
            if (m_MessageFactory.Create() != MESSAGE_FACTORY_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }

            if (m_Channel.SetMessageFactory(m_MessageFactory) != COMMUNICATION_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }

            //
            // Set protocol level timeout value.
            //
            if (m_Channel.SetTimeout(CHANNEL_TIMEOUT) != COMMUNICATION_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }

            // The CRC object is prepared only after every channel setup step has succeeded; an
            // early failure return leaves it uncreated.
            m_Crc.Create();

            return FRAMEWORK_INTERFACE_RESULT.OK;
        }

        /// <summary>Reads data from a device.</summary>
        /// <param name="p_Request">Type of framework request.</param>
        /// <param name="p_Data">Data returned from the device. The caller should not have to worry about deleting the buffer.</param>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        public FRAMEWORK_INTERFACE_RESULT ReadData(FRAMEWORK_REQUEST p_Request, out byte[] p_Data)
        {
            // p_Data stays null on every failure path, so callers can test it as well as the
            // result.
            p_Data  = null;

            // Pending messages are drained first so that the replies read below belong to this
            // request.
            SynchronizeConnection();

            FRAMEWORK_ACK_RESPONSE l_AckResponse;
            FRAMEWORK_INTERFACE_RESULT l_Result = ExchangeRequest(p_Request, out l_AckResponse);

            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            // The device answers a read request with the ACK code DATA and then sends the payload
            // as a separate message.
            if (l_AckResponse != FRAMEWORK_ACK_RESPONSE.DATA)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            CMessage l_Message;

            // The data message is read directly from the channel, outside the retry loop of
            // ExchangeMessage, so a single failed receive ends the read with
            // ERR_CONNECTION_CORRUPTED.
            if (m_Channel.RecvMessage(out l_Message) != COMMUNICATION_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
            }

            if (l_Message.GetMessageType() != (ushort)FRAMEWORK_TYPE.DATA)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            CFrameworkMessageData l_MessageData = (CFrameworkMessageData)l_Message;
            if (l_MessageData == null)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            // Only GetValidData bytes are copied into a new array, so the caller gets its own copy
            // sized to the payload; for example, 12 valid bytes in a 64-byte buffer yield a
            // 12-byte array.
            p_Data  = new byte[l_MessageData.GetValidData()];
            Array.Copy(l_MessageData.GetDataBuffer().GetBuffer(), p_Data, l_MessageData.GetValidData());

            return FRAMEWORK_INTERFACE_RESULT.OK;
        }


        /// <summary>Writes data to the device.</summary>
        /// <remarks>The caller owns the buffer, it must remain valid until the
        /// call returns.</remarks>
        /// <param name="p_Request">Type of remote request.</param>
        /// <param name="p_Data">Data for send to device.</param>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        public FRAMEWORK_INTERFACE_RESULT WriteData(FRAMEWORK_REQUEST p_Request, byte[] p_Data)
        {
            SynchronizeConnection();

            FRAMEWORK_ACK_RESPONSE  l_AckResponse;
            FRAMEWORK_INTERFACE_RESULT l_Result = ExchangeRequest(p_Request, out l_AckResponse);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            // Writing takes two steps: the request must be acknowledged with OK before the payload
            // message is sent.
            if (l_AckResponse != FRAMEWORK_ACK_RESPONSE.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            CFrameworkMessageData l_MessageData    = new CFrameworkMessageData();
            if (l_MessageData.Create(m_Crc) != FRAMEWORK_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }
            // The buffer is allocated before SetValidData because SetValidData clamps the count to
            // the buffer size and recomputes the header's message size. Setting the count first
            // against an empty buffer would shrink it to 0.
            l_MessageData.GetDataBuffer().AllocateBuffer(p_Data.Length);
            Array.Copy(p_Data, l_MessageData.GetDataBuffer().GetBuffer(), p_Data.Length);
            l_MessageData.SetValidData(p_Data.Length);

            CMessage l_AckMessage;
            // The payload goes through the same retrying exchange as requests, so a lost or
            // CRC-failed reply causes the whole data message to be resent.
            l_Result    = ExchangeMessage(l_MessageData, out l_AckMessage);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            switch ((FRAMEWORK_TYPE)l_AckMessage.GetMessageType())
            {
                case FRAMEWORK_TYPE.ACK:
                    CFrameworkMessageCommand l_Command = (CFrameworkMessageCommand)l_AckMessage;
                    // The payload counts as written only if the device acknowledges it with the OK
                    // code; any other ACK code is an invalid answer.
                    if ((l_Command == null) || (l_Command.GetCommand() != (ushort)FRAMEWORK_ACK_RESPONSE.OK))
                    {
                        return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
                    }
                    return FRAMEWORK_INTERFACE_RESULT.OK;

                // Only NACKs with a code other than CORRUPT get here, since ExchangeMessage
                // retries CORRUPT ones itself.
                case FRAMEWORK_TYPE.NACK:
                    return FRAMEWORK_INTERFACE_RESULT.ERR_NOT_SUPPORTED; 

                default:
                    return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }
        }

        /// <summary>Starts the bootloader of the device.</summary>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        public FRAMEWORK_INTERFACE_RESULT StartBootloader()
        {
            SynchronizeConnection();

            FRAMEWORK_ACK_RESPONSE  l_AckResponse;
            FRAMEWORK_INTERFACE_RESULT l_Result    = ExchangeRequest(FRAMEWORK_REQUEST.START_BOOTLOADER, out l_AckResponse);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            // Starting the bootloader is confirmed by an ACK carrying OK, and no further message
            // is expected.
            if (l_AckResponse != FRAMEWORK_ACK_RESPONSE.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            return FRAMEWORK_INTERFACE_RESULT.OK;
        }

        /// <summary>Tries to contact the device software plug-in.</summary>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.
        /// FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED when the device doesn't
        /// respond.</returns>
        public FRAMEWORK_INTERFACE_RESULT Ping()
        {
            SynchronizeConnection();

            FRAMEWORK_ACK_RESPONSE  l_AckResponse;
            FRAMEWORK_INTERFACE_RESULT l_Result    = ExchangeRequest(FRAMEWORK_REQUEST.PING, out l_AckResponse);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            // A ping counts only when the device answers the ping request with PING.
            if (l_AckResponse != FRAMEWORK_ACK_RESPONSE.PING)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }

            return FRAMEWORK_INTERFACE_RESULT.OK;
        }

        /// <summary>Gets the device framework type.</summary>
        /// <param name="p_Application">Type of framework application.
        /// CURRENT_INVALID on error.
        /// </param>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.
        /// FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED when the device doesn't
        /// respond.</returns>
        public FRAMEWORK_INTERFACE_RESULT GetCurrentApplication(out FRAMEWORK_ACK_RESPONSE p_Application)
        {
            // The out value is set before any exchange, so every failure path leaves
            // CURRENT_INVALID.
            p_Application   = FRAMEWORK_ACK_RESPONSE.CURRENT_INVALID;
            
            SynchronizeConnection();

            FRAMEWORK_ACK_RESPONSE              l_AckResponse;
            FRAMEWORK_INTERFACE_RESULT l_Result     = ExchangeRequest(FRAMEWORK_REQUEST.GET_APPLICATION_TYPE, out l_AckResponse);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            // Only the two current-type codes are valid answers, and the ACK code itself is handed
            // back as the application type.
            if ((l_AckResponse == FRAMEWORK_ACK_RESPONSE.CURRENT_APPLICATION) ||
                (l_AckResponse == FRAMEWORK_ACK_RESPONSE.CURRENT_BOOTLOADER))
            {
                p_Application   = l_AckResponse;
                return FRAMEWORK_INTERFACE_RESULT.OK;
            }
            else
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }
        }


        /// <summary>Exchanges a request with the device framework.</summary>
        /// <param name="p_RequestType">Type of request.</param>
        /// <param name="p_AckResponse">Response from acknowledge.</param>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        protected FRAMEWORK_INTERFACE_RESULT ExchangeRequest(FRAMEWORK_REQUEST p_RequestType, out FRAMEWORK_ACK_RESPONSE p_AckResponse)
        {
            // OK is only a placeholder for the out parameter; the callers in this class read it
            // only when the result is OK.
            p_AckResponse = FRAMEWORK_ACK_RESPONSE.OK;

            CFrameworkMessageCommand l_RequestCommand = new CFrameworkMessageCommand();
            if (l_RequestCommand.Create((ushort)FRAMEWORK_TYPE.REQUEST, m_Crc) != FRAMEWORK_RESULT.OK)
            {
                return FRAMEWORK_INTERFACE_RESULT.ERR_GENERAL;
            }
            // The kind of request travels as the command value of a REQUEST-type message.
            l_RequestCommand.SetCommand((ushort)p_RequestType);

            CMessage l_AckMessage;
            FRAMEWORK_INTERFACE_RESULT l_Result    = ExchangeMessage(l_RequestCommand, out l_AckMessage);
            if (l_Result != FRAMEWORK_INTERFACE_RESULT.OK)
            {
                return l_Result;
            }

            switch ((FRAMEWORK_TYPE)l_AckMessage.GetMessageType())
            {
                case FRAMEWORK_TYPE.ACK:
                    CFrameworkMessageCommand l_Command = (CFrameworkMessageCommand)l_AckMessage;
                    if (l_Command == null)
                    {
                        return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
                    }

                    // The ACK's command value carries the device's answer code, which each public
                    // method compares with the code it expects.
                    p_AckResponse = (FRAMEWORK_ACK_RESPONSE)l_Command.GetCommand();

                    return FRAMEWORK_INTERFACE_RESULT.OK;

                // ExchangeMessage passes on only NACKs that are not CORRUPT, and these are
                // reported as ERR_NOT_SUPPORTED.
                case FRAMEWORK_TYPE.NACK:
                    return FRAMEWORK_INTERFACE_RESULT.ERR_NOT_SUPPORTED; 

                default:
                    return FRAMEWORK_INTERFACE_RESULT.ERR_ANSWER_INVALID;
            }
        }


        /// <summary>Exchanges a message with the device framework.</summary>
        /// <param name="p_SendMessage">The message to be sent.</param>
        /// <param name="p_ReceiveMessage">Message received from framework.</param>
        /// <returns>FRAMEWORK_INTERFACE_RESULT.OK on success.</returns>
        protected FRAMEWORK_INTERFACE_RESULT ExchangeMessage(CMessage p_SendMessage, out CMessage p_ReceiveMessage)
        {
            p_ReceiveMessage  = null;

            // One counter covers every kind of failure in the loop below: send, receive, CRC
            // check, CORRUPT NACK and unexpected type.
            uint l_ErrorCount = 0;

            // Each pass resends the whole message, even when only the receive failed. With
            // MAX_ERROR 5 and the postfix ++ checks, failures one to five compare 0 to 4 and loop
            // again, and the sixth compares 5 and returns ERR_CONNECTION_CORRUPTED.
            for(;;)
            {
                //
                // Send request.
                //
                if (m_Channel.SendMessage(p_SendMessage) != COMMUNICATION_RESULT.OK)
                {
                    //
                    // Send again...
                    //
                    if (l_ErrorCount++ >= MAX_ERROR)
                    {
                        return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
                    }
                    continue;
                }

                //
                // Receive message (ACK/NACK/DATA)
                //
                CMessage l_Message;
                if (m_Channel.RecvMessage(out l_Message) != COMMUNICATION_RESULT.OK)
                {
                    if (l_ErrorCount++ >= MAX_ERROR)
                    {
                        return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
                    }
                    continue;
                }

                // The factory set in Create builds only command and data messages, both
                // CCRC32Message subclasses. Verify checks each received message against the shared
                // m_Crc.
                CCRC32Message l_CCRC32Message = (CCRC32Message)l_Message;

                if ((l_CCRC32Message == null) || (l_CCRC32Message.Verify(m_Crc) != CRC32MESSAGE_RESULT.OK))
                {
                    if (l_ErrorCount++ >= MAX_ERROR)
                    {
                        return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
                    }
                    continue;
                }

                switch ((FRAMEWORK_TYPE)l_Message.GetMessageType())
                {
                    // REQUEST is also accepted and passed on unchanged; the callers' switches then
                    // treat it as an invalid answer.
                    case FRAMEWORK_TYPE.REQUEST:
                    case FRAMEWORK_TYPE.ACK:
                    case FRAMEWORK_TYPE.DATA:
                        //
                        // Ok, we get what we expect.
                        //
                        p_ReceiveMessage  = l_CCRC32Message;
                        return FRAMEWORK_INTERFACE_RESULT.OK;

                    // A NACK with the CORRUPT code is treated like a transmission error and
                    // triggers a resend; any other NACK is returned for the caller to interpret.
                    case FRAMEWORK_TYPE.NACK:
                        CFrameworkMessageCommand l_FrameworkMessageCommand = (CFrameworkMessageCommand)l_CCRC32Message;
                        if ((l_FrameworkMessageCommand == null) || 
                            (l_FrameworkMessageCommand.GetCommand() == (ushort)FRAMEWORK_NACK_RESPONSE.CORRUPT))
                        {
                            if (l_ErrorCount++ >= MAX_ERROR)
                            {
                                return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
                            }
                            continue;
                        }

                        //
                        // Other reasons for NACK are not handled now...
                        //
                        p_ReceiveMessage  = l_FrameworkMessageCommand;
                        return FRAMEWORK_INTERFACE_RESULT.OK;

                    default:
                        if (l_ErrorCount++ >= MAX_ERROR)
                        {
                            return FRAMEWORK_INTERFACE_RESULT.ERR_CONNECTION_CORRUPTED;
                        }
                        // break leaves only the switch, not the loop, so an unknown type also
                        // leads to a resend.
                        break;
                }
            }
        }   


        /// <summary>Synchronizes the device framework.</summary>
        protected void SynchronizeConnection()
        {
            // A timeout of 1 makes RecvMessage fail as soon as nothing is pending, so the loop
            // discards whatever is already queued and then ends. The normal timeout is restored
            // afterwards.
            m_Channel.SetTimeout(1);

            CMessage l_Message;
            while (m_Channel.RecvMessage(out l_Message) == COMMUNICATION_RESULT.OK)
            {
            }

            m_Channel.SetTimeout(CHANNEL_TIMEOUT);
        }
    }
}
