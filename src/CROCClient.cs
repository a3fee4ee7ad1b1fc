/*
 * Client end of a request and answer protocol spoken over a base communication stream. Every
 * request starts with a command byte, and ReceiveROCAnswer turns each status byte into a value or
 * a CROCProtocolException. Payload reads and writes are framed by an RQ_FORWARD byte.
 * ReloadServerObjects and SelectObject retry control requests and resynchronize through
 * SyncCommunication, and all of them share one error counter. A mutex lets the client objects
 * registered on this connection take turns, and each one's server ID is its position in the object
 * list fetched from the server.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class CROCClient : CIOStream, IROCClient, ICommunicationStream
    {

        /// <summary>
        /// Shared by the retry loops and SyncCommunication, so failed resync attempts use up the
        /// same budget as failed requests. Create, ReloadServerObjects, SelectObject and TryConnect
        /// reset it before starting.
        /// </summary>
        private int m_ErrorCount = 0;
        private ICommunicationStream m_BaseStream;
        /// <summary>
        /// Data methods and SelectObject do not take it themselves, so a whole exchange is
        /// bracketed by AcquireCommunication and ReleaseCommunication. ReloadServerObjects takes it
        /// on its own.
        /// </summary>
        private Mutex m_CommunicationMutex = new Mutex();
        /// <summary>
        /// A position in this list is the server object ID that RegisterObject hands out.
        /// </summary>
        private List<IROCObject> m_RegisteredROCObjects = new List<IROCObject>();

        public void AcquireCommunication(int p_Timeout)
        {
            // A timeout of -1 waits without limit. Otherwise, failing to get the mutex in time
            // raises TimeoutException.
            if (!this.m_CommunicationMutex.WaitOne(p_Timeout))
            {
                throw new TimeoutException();
            }
        }

        public void Create(ICommunicationStream p_RocServerConnection)
        {
            this.m_BaseStream = p_RocServerConnection;
            this.m_ErrorCount = 0;
            // Both directions get the protocol's default timeout before the object list is
            // fetched. Create throws if ReloadServerObjects cannot get the list.
            this.m_BaseStream.InputTimeout = (int)ROC_CONFIG.CLIENT_COMMUNICATION_TIMEOUT;
            this.m_BaseStream.OutputTimeout = (int)ROC_CONFIG.CLIENT_COMMUNICATION_TIMEOUT;
            this.ReloadServerObjects();
        }

        public override void Flush()
        {
            try
            {
                this.m_BaseStream.Flush();
            }
            catch (TimeoutException)
            {
                // Transport failures are mapped to protocol errors here and in the methods below.
                // A timeout means no response, a CLOSED I/O error means a closed connection, and
                // any other I/O error means a corrupted connection.
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        public override void Sync()
        {
            this.m_BaseStream.Sync();
        }

        public override void GetData(byte[] p_pBuffer, int p_BufferSize)
        {
            // The server prefixes every payload with RQ_FORWARD. Any other accepted status, such
            // as ACK or RQ_PING, means the two byte streams no longer line up.
            if (this.ReceiveROCAnswer() != ROC_PROTOCOL.RQ_FORWARD)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_OUT_OF_SYNC);
            }
            try
            {
                // Only the payload read is wrapped here, because ReceiveROCAnswer already raises
                // protocol exceptions.
                this.m_BaseStream.Get(p_pBuffer, p_BufferSize);
            }
            catch (TimeoutException)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        public override void GetObject(ISerializable p_Object)
        {
            // Same framing check as GetData, and then the object deserializes itself from the base
            // stream.
            if (this.ReceiveROCAnswer() != ROC_PROTOCOL.RQ_FORWARD)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_OUT_OF_SYNC);
            }
            try
            {
                this.m_BaseStream.Get(p_Object);
            }
            catch (TimeoutException)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        public override int GetCount()
        {
            return this.m_BaseStream.GetCount();
        }

        public List<IROCObject> GetObjects()
        {
            // Returns the live list, which ReloadServerObjects clears and refills in place.
            return this.m_RegisteredROCObjects;
        }

        public int InputTimeout
        {
            get
            {
                return this.m_BaseStream.InputTimeout;
            }
            set
            {
                this.m_BaseStream.InputTimeout = value;
            }
        }

        public int OutputTimeout
        {
            get
            {
                return this.m_BaseStream.OutputTimeout;
            }
            set
            {
                this.m_BaseStream.OutputTimeout = value;
            }
        }

        public override void PutData(byte[] p_Buffer, int p_BufferSize)
        {
            try
            {
                // Mirrors GetData: the RQ_FORWARD byte marks the bytes that follow as payload.
                // Nothing is flushed here, so the caller flushes once the request is complete.
                this.m_BaseStream.Put((byte) ROC_PROTOCOL.RQ_FORWARD);
                this.m_BaseStream.Put(p_Buffer, p_BufferSize);
            }
            catch (TimeoutException)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        public override void PutObject(ISerializable p_Object)
        {
            try
            {
                this.m_BaseStream.Put((byte) ROC_PROTOCOL.RQ_FORWARD);
                this.m_BaseStream.Put(p_Object);
            }
            catch (TimeoutException)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        private ROC_PROTOCOL ReceiveROCAnswer()
        {
            try
            {
                byte l_Answer;
                this.m_BaseStream.Get(out l_Answer);
                // RQ_PING, RQ_FORWARD and ACK are returned for the caller to judge. Each NACK
                // becomes a matching protocol error, and any other byte becomes a general one.
                switch ((ROC_PROTOCOL) l_Answer)
                {
                    case ROC_PROTOCOL.RQ_PING:
                    case ROC_PROTOCOL.RQ_FORWARD:
                    case ROC_PROTOCOL.ACK:
                        return (ROC_PROTOCOL) l_Answer;

                    case ROC_PROTOCOL.NACK_REQUEST_UNKNOWN:
                        throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_REQUEST_UNKNOWN);

                    case ROC_PROTOCOL.NACK_OBJECT_UNKNOWN:
                        throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_OBJECT_UNKNOWN);

                    case ROC_PROTOCOL.NACK_OBJECT_NOT_SELECTED:
                        throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_OBJECT_NOT_SELECTED);

                    case ROC_PROTOCOL.NACK_TIMEOUT:
                        throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_TIMEOUT);

                    case ROC_PROTOCOL.NACK_CORRUPTED:
                        throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
                }
                throw new CROCProtocolException();
            }
            catch (TimeoutException)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            catch (CIOException exception)
            {
                if (exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                {
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CORRUPTED);
            }
        }

        public void RegisterObject(IROCClientObject p_ROCObject)
        {
            // Searches the server's objects in order for one equal to the given object. The
            // matching position becomes that object's server ID, so a match on the third entry
            // gives ID 2. No match raises a general CROCException.
            ushort l_Count = (ushort) this.m_RegisteredROCObjects.Count;
            for (ushort l_Index = 0; l_Index < l_Count; l_Index++)
            {
                if (((CROCObject) this.m_RegisteredROCObjects[l_Index]).Equals(p_ROCObject))
                {
                    p_ROCObject.SetROCClient(this, l_Index);
                    return;
                }
            }
            throw new CROCException(ROC_EXCEPTION_ERROR.GENERAL);
        }

        public void ReleaseCommunication()
        {
            // Swallowing the exception makes a release from a thread that does not own the mutex
            // do nothing instead of throwing.
            try
            {
                this.m_CommunicationMutex.ReleaseMutex();
            }
            catch (Exception)
            {
            }
        }

        public void ReloadServerObjects()
        {
            // The list is cleared here and again each time an ACK brings a fresh count, so a retry
            // never appends to entries left by an earlier attempt.
            this.m_RegisteredROCObjects.Clear();
            CROCProtocolException l_LastException = null;
            // Waits without limit, so this blocks while another caller holds the communication.
            this.m_CommunicationMutex.WaitOne();
            try
            {
                this.m_ErrorCount = 0;
                while (true)
                {
                    try
                    {
                        this.m_BaseStream.Put((byte) ROC_PROTOCOL.RQ_GET_OBJECT_LIST);
                        this.m_BaseStream.Flush();
                        // Any accepted answer other than ACK counts as a failed attempt.
                        if (this.ReceiveROCAnswer() == ROC_PROTOCOL.ACK)
                        {
                            ushort l_ObjectCount;
                            // The ACK is followed by the object count as a ushort and then that
                            // many name objects.
                            this.m_BaseStream.Get(out l_ObjectCount);
                            this.m_RegisteredROCObjects.Clear();
                            for (ushort i = 0; i < l_ObjectCount; i++)
                            {
                                CROCNameObject l_Object = new CROCNameObject();
                                this.m_BaseStream.Get(l_Object);
                                this.m_RegisteredROCObjects.Add(l_Object);
                            }
                            return;
                        }
                        this.m_ErrorCount++;
                    }
                    catch (CROCProtocolException l_Exception)
                    {
                        this.m_ErrorCount++;
                        l_LastException = l_Exception;
                    }
                    catch (CStreamResetException)
                    {
                        this.m_ErrorCount++;
                    }
                    catch (TimeoutException)
                    {
                        this.m_ErrorCount++;
                    }
                    catch (CIOException)
                    {
                        this.m_ErrorCount++;
                    }
                    // Errors from the attempt and from the previous resync add up. For example,
                    // one failed request plus two failed pings count three toward ERROR_COUNT_MAX.
                    if (this.m_ErrorCount >= (int)ROC_CONFIG.ERROR_COUNT_MAX)
                    {
                        break;
                    }
                    try
                    {
                        // A failed resync is ignored here. When the counter is already at its
                        // limit, one more request still runs, and the loop breaks if that request
                        // fails.
                        this.SyncCommunication();
                    }
                    catch (CROCProtocolException)
                    {
                    }
                }
                // The last protocol error is rethrown if there was one. Failures that were only
                // timeouts, stream resets or I/O errors end with SERVER_NO_RESPONSE.
                if (l_LastException != null)
                {
                    throw l_LastException;
                }
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
            }
            finally
            {
                // Releases the mutex on every exit, including the successful return from inside
                // the loop.
                try
                {
                    this.m_CommunicationMutex.ReleaseMutex();
                }
                catch (Exception)
                {
                }
            }
        }

        public void SelectObject(ushort p_ServerObjectID)
        {
            CROCProtocolException l_LastException = null;
            this.m_ErrorCount = 0;
            while (true)
            {
                try
                {
                    // The request is the command byte followed by the ushort server object ID,
                    // sent in one flush.
                    this.m_BaseStream.Put((byte) ROC_PROTOCOL.RQ_SELECT_OBJECT);
                    this.m_BaseStream.Put(p_ServerObjectID);
                    this.m_BaseStream.Flush();
                    if (this.ReceiveROCAnswer() == ROC_PROTOCOL.ACK)
                    {
                        return;
                    }
                    this.m_ErrorCount++;
                }
                catch (CROCProtocolException l_Exception)
                {
                    this.m_ErrorCount++;
                    l_LastException = l_Exception;
                    // Retrying cannot make an unknown object known, so this error ends the call at
                    // once.
                    if (l_Exception.ErrorType == ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_OBJECT_UNKNOWN)
                    {
                        throw l_Exception;
                    }
                }
                catch (CStreamResetException)
                {
                    this.m_ErrorCount++;
                }
                catch (TimeoutException)
                {
                    this.m_ErrorCount++;
                }
                catch (CIOException)
                {
                    // Unlike ReloadServerObjects, any I/O error here ends the call without a retry
                    // and is reported as a closed connection.
                    throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_CLOSED);
                }
                if (this.m_ErrorCount >= (int)ROC_CONFIG.ERROR_COUNT_MAX)
                {
                    break;
                }
                // Not guarded as in ReloadServerObjects, so a resync that gives up ends
                // SelectObject with its SERVER_NO_RESPONSE error.
                this.SyncCommunication();
            }
            if (l_LastException != null)
            {
                throw l_LastException;
            }
            throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
        }

        /// <summary>
        /// Resync handshake: flush, wait about 10 seconds (10100 ms) for the link to settle, reset
        /// the stream, then send RQ_PING and expect the same byte back. It stops once m_ErrorCount
        /// reaches 5, counting earlier failures too.
        /// </summary>
        private void SyncCommunication()
        {
            byte l_Ping = (byte) ROC_PROTOCOL.RQ_PING;
            // The loop is skipped when the counter has already reached the limit, and the call
            // then throws at once.
            while (this.m_ErrorCount < (int)ROC_CONFIG.ERROR_COUNT_MAX)
            {
                try
                {
                    this.m_BaseStream.Flush();
                    Thread.Sleep(10100);
                    this.m_BaseStream.Sync();
                    this.m_BaseStream.Put(l_Ping);
                    this.m_BaseStream.Flush();
                    byte l_Answer;
                    this.m_BaseStream.Get(out l_Answer);
                    // The server echoes the ping byte. Any other byte counts as a failure, and the
                    // handshake repeats.
                    if (l_Answer == l_Ping)
                    {
                        return;
                    }
                    this.m_ErrorCount++;
                }
                catch (TimeoutException)
                {
                    this.m_ErrorCount++;
                }
                catch (CStreamResetException)
                {
                    this.m_ErrorCount++;
                }
                catch (CIOException)
                {
                    this.m_ErrorCount++;
                }
            }
            throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.SERVER_NO_RESPONSE);
        }

        public bool TryConnect()
        {
            // Starts with a fresh counter so the handshake gets the full retry budget. A
            // CROCException from the handshake becomes false, and other exceptions propagate.
            this.m_ErrorCount = 0;
            try
            {
                this.SyncCommunication();
                return true;
            }
            catch (CROCException)
            {
                return false;
            }
        }

        public uint StreamID
        {
            get
            {
                return this.m_BaseStream.StreamID;
            }
        }

        /// <summary>
        /// Holds one entry of the server's object list. ReloadServerObjects fills its three name
        /// buffers by reading from the base stream, and RegisterObject matches client objects
        /// against these entries.
        /// </summary>
        private class CROCNameObject : CROCObject
        {
            // Fields
            private CDynamicHeapBuffer m_Name = new CDynamicHeapBuffer();
            private CDynamicHeapBuffer m_ObjectVersion = new CDynamicHeapBuffer();
            private CDynamicHeapBuffer m_ProtocolVersion = new CDynamicHeapBuffer();

            // Properties
            public override IBuffer ObjectName
            {
                get
                {
                    return this.m_Name;
                }
            }

            public override IBuffer ObjectVersion
            {
                get
                {
                    return this.m_ObjectVersion;
                }
            }

            public override IBuffer ProtocolVersion
            {
                get
                {
                    return this.m_ProtocolVersion;
                }
            }
        }
    }
}
