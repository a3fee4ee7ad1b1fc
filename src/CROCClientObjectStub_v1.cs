/*
 * Base for version-1 stubs that call functions on a server object. AcquireCommunication takes the
 * client's mutex and applies this stub's timeout. SelectInterfaceFunction selects the server
 * object, sends the function ID and checks that the function exists. WaitForExecution checks for
 * the completion answer, and ReleaseCommunication frees the client for other objects.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CROCClientObjectStub_v1 : CROCClientObject
    {

        private int m_Timeout;

        public void Create(string p_ObjectName, string p_ObjectVersion)
        {
            // The protocol version passed to the base Create is 0.0.1, and the timeout starts at
            // the protocol default.
            this.Create(p_ObjectName, p_ObjectVersion, "0.0.1");
            this.m_Timeout = (int)ROC_CONFIG.CLIENT_COMMUNICATION_TIMEOUT;
        }

        protected void AcquireCommunication()
        {
            if (this.m_ROCClient == null)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.OBJECT_NOT_REGISTERED);
            }
            // A timeout of -1 waits without limit. Timeouts are reapplied on every acquisition
            // because other objects registered on the same client may have set different values.
            this.m_ROCClient.AcquireCommunication(-1);
            this.m_ROCClient.InputTimeout = this.CommunicationTimeout;
            this.m_ROCClient.OutputTimeout = this.CommunicationTimeout;
        }

        protected void ReleaseCommunication()
        {
            this.m_ROCClient.ReleaseCommunication();
        }

        protected void SelectInterfaceFunction(ushort p_FunctionID)
        {
            // Requires the communication to be acquired already. SelectObject resets the client's
            // error counter and resyncs as needed, and then the function ID is sent.
            this.m_ROCClient.SelectObject(base.ServerObjectID);
            this.m_ROCClient.Put(p_FunctionID);
            this.m_ROCClient.Flush();
            if (this.ReceiveObjectAnswer() != ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_AVALIABLE)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_OUT_OF_SYNC);
            }
        }

        protected ROC_OBJECT_PROTOCOL_V1 ReceiveObjectAnswer()
        {
            byte l_Answer;
            this.m_ROCClient.Get(out l_Answer);
            // Only the two acknowledgements are returned. An unknown function raises its own
            // error, and any other byte raises a general one.
            switch ((ROC_OBJECT_PROTOCOL_V1) l_Answer)
            {
                case ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_CALLED:
                case ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_AVALIABLE:
                    return (ROC_OBJECT_PROTOCOL_V1) l_Answer;

                case ROC_OBJECT_PROTOCOL_V1.NACK_FUNCTION_UNKNOWN:
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_FUNCTION_UNKNOWN);
            }
            throw new CROCProtocolException();
        }

        protected void WaitForExecution()
        {
            if (this.ReceiveObjectAnswer() != ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_CALLED)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_OUT_OF_SYNC);
            }
        }

        public override int CommunicationTimeout
        {
            get
            {
                return this.m_Timeout;
            }
            set
            {
                this.m_Timeout = value;
            }
        }
    }
}
