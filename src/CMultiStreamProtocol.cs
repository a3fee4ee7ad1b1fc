/*
 * Carries several numbered byte streams over one base stream. Each frame is a fixed-size control
 * header, optionally followed by a payload checked by CRC32, and a one-byte sequence number lets
 * the receiver spot repeats and gaps. The background thread started by Reset runs Receive: it
 * finds frame boundaries, delivers data to CMultiStream objects, answers with ACK, NACK, CORRUPTED
 * or SYNC frames, and signals events that Send waits on. Send runs on the callers' threads one at
 * a time. It first performs a SYNC handshake if not connected, then sends a frame and resends it
 * until the matching ACK arrives. All writes to the base stream, from either thread, happen under
 * m_SendRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VELRORA.DEVICE_FRAMEWORK {
    public class CMultiStreamProtocol : ICommunicationStreamHub {
        private ICommunicationStream m_BaseStream;
        private Dictionary<UInt32, CMultiStream> m_Streams = new Dictionary<uint, CMultiStream>();
        /// <summary>
        /// These three auto-reset events are set only by the receive thread, and only for replies
        /// carrying the current m_LocalSequenzeNumber. Send waits on them.
        /// </summary>
        private AutoResetEvent m_AckReceivedEvent = new AutoResetEvent(false);
        private AutoResetEvent m_NAckReceivedEvent = new AutoResetEvent(false);
        private AutoResetEvent m_CorruptedReceivedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set once a SYNC or SYNC|ACK completes the handshake. Being auto-reset, one waiting Send
        /// consumes it.
        /// </summary>
        private AutoResetEvent m_ConnectedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled so the first Reset does not wait. Close sets it again, which ends a
        /// pending Send through wait index 3.
        /// </summary>
        private ManualResetEvent m_ClosedEvent = new ManualResetEvent(true);

        /// <summary>
        /// Allows one Send at a time, so a frame and its ACK are never mixed up with another
        /// stream's frame.
        /// </summary>
        private Mutex m_SerializeStreamSend = new Mutex();
        /// <summary>
        /// Guards the base stream's writes, so a control reply from the receive thread never lands
        /// inside a data frame being written by Send.
        /// </summary>
        private Object m_SendRoot = new Object();
        private Thread m_ReceiveThread;

        /// <summary>
        /// Sequence of the last data frame sent. Send increments it before each new frame, and Byte
        /// arithmetic wraps 255 to 0.
        /// </summary>
        private Byte m_LocalSequenzeNumber;
        /// <summary>
        /// Sequence of the last data frame accepted from the peer.
        /// </summary>
        private Byte m_RemoteSequenzeNumber;

        /// <summary>
        /// Receive-side CRC and header objects are used only by the receive thread, and the
        /// send-side ones only inside Send, so each pair belongs to one thread.
        /// </summary>
        private CCRC32 m_ReceiveCrc32 = new CCRC32();
        private CCRC32 m_SendCrc32 = new CCRC32();
        private CMultiStreamControlMessage m_ReceiveMessage = new CMultiStreamControlMessage();
        private CMultiStreamControlMessage m_SendMessage = new CMultiStreamControlMessage();

        /// <summary>
        /// The receive loop tests this before each frame. Dispose, the finalizer and Close clear
        /// it, and the loop exits after its current pass.
        /// </summary>
        private volatile Boolean m_Running = true;
        private volatile Boolean m_IsConnected;
        private WaitHandle[] m_ReceiveWaitEvents;

        public CMultiStreamProtocol() {
            m_ReceiveWaitEvents = new WaitHandle[] { m_AckReceivedEvent, m_NAckReceivedEvent, m_CorruptedReceivedEvent, m_ClosedEvent };            
        }

        public void Dispose() {
            m_Running = false;
        }

        ~CMultiStreamProtocol() {
            m_Running = false;
        }

        public void Create(ICommunicationStream p_Stream) {
            m_BaseStream = p_Stream;
            m_SendCrc32.Create();
            m_ReceiveCrc32.Create();
            m_ReceiveMessage.Create();
            m_SendMessage.Create();            
        }

        /// <summary>
        /// Waits for any earlier receive thread to have closed. It joins that thread and aborts it
        /// if it does not end in time, then reopens every stream and starts a new receive thread.
        /// </summary>
        public void Reset(Int32 p_Timeout) {
            if(!m_ClosedEvent.WaitOne(p_Timeout)) {
                throw new TimeoutException();
            }

            if(m_ReceiveThread != null) {
                if(!m_ReceiveThread.Join(p_Timeout)) {
                    m_ReceiveThread.Abort();
                    m_ReceiveThread = null;
                }
            }

            // These must be set before the new thread starts: Close clears m_Running, and a closed
            // event still signalled would make Send fail at once.
            m_Running = true;
            m_ClosedEvent.Reset();
            lock(m_Streams) {
                foreach (CMultiStream tmpStream in m_Streams.Values) {
                    tmpStream.IsClosed = false;
                }
            }  
                       
            m_ReceiveThread = new Thread(Receive);
            m_ReceiveThread.IsBackground = true;
            m_ReceiveThread.Name = "MultiStreamProtocol::Receive";
            m_ReceiveThread.Start();
        }

        public Thread ReceiveThread {
            get { return m_ReceiveThread; }
        }

        /// <summary>
        /// Stream IDs must be unique. A duplicate throws ALLOCATION_FAIL instead of returning the
        /// existing stream.
        /// </summary>
        public void AcquireStream(UInt32 p_ID, out ICommunicationStream p_Stream) {
            lock(m_Streams) {
                if(m_Streams.ContainsKey(p_ID)) {
                    p_Stream = null;
                    throw new CIOException(IO_EXCEPTION_ERROR.ALLOCATION_FAIL);
                }

                CMultiStream tmpMultiStream = new CMultiStream();
                tmpMultiStream.Create(this, p_ID);
                p_Stream = tmpMultiStream;
                m_Streams.Add(p_ID, tmpMultiStream);
            }
        }

        /// <summary>
        /// Data arriving later for a removed ID gets a NACK, which makes the peer's Send throw
        /// CLOSED.
        /// </summary>
        public void ReleaseStream(UInt32 p_ID) {
            lock(m_Streams) {
                m_Streams.Remove(p_ID);
            }
        }

        /// <summary>
        /// Body of the receive thread. Each pass handles one frame: find the header, read and check
        /// the payload, then act on its control flags. Timeouts just restart the pass, resets mark
        /// all streams reset, and any other exception closes the protocol.
        /// </summary>
        public void Receive() {
            Byte[] tmpPayload;
            // The base stream's reads are limited, so a quiet line raises TimeoutException at
            // regular intervals instead of blocking forever.
            m_BaseStream.InputTimeout = (Int32)MULTI_STREAM_CONFIG.RECEIVE_TIMEOUT;
            Int32 tmpInvalidProtocolCounter = 0;

            while(m_Running) {
                try {
                    // WAIT FOR MESSAGE START
                    SeekMessage();

                    // RECEIVE MESSAGE
                    if(!ReceiveMessageData(out tmpPayload)) {
                        // A payload CRC mismatch on a data frame is answered with CORRUPTED so the
                        // sender retries; control frames with bad payloads are just dropped.
                        if(m_IsConnected && m_ReceiveMessage.ControlFlags == 0) {
                            SendControlMessage((Byte)MULTI_STREAM_CONTROL_FLAG.CORRUPTED);
                        }
                        continue;
                    }

                    // Until synchronised, only frames with the SYNC flag are taken in; everything
                    // else is ignored.
                    if(m_IsConnected == false && (m_ReceiveMessage.ControlFlags & (Byte)MULTI_STREAM_CONTROL_FLAG.SYNC) == 0) {
                        continue;
                    }                    

                    // Control flags are matched as whole values. A combination not listed is
                    // ignored by the default branch.
                    switch(m_ReceiveMessage.ControlFlags) {
                        case 0:
                            // The difference is taken modulo 256. Example: remote 255 and received
                            // 0 give (Byte)(0 - 255) = 1, a normal next frame. Received 255 again
                            // gives 0, a repeat.
                            Byte tmpSequenceNumberDelta = (Byte)(m_ReceiveMessage.SequenzeNumber - m_RemoteSequenzeNumber);
                            switch(tmpSequenceNumberDelta) {
                                // A repeat means the peer did not get our ACK. It is acknowledged
                                // again but not delivered twice.
                                case 0: // DUPLICATE. RESEND ACK.
                                    SendControlMessage((Byte)MULTI_STREAM_CONTROL_FLAG.ACK);
                                    break;
                                case 1: // NORMAL SEQUENCE. PROCESS MESSAGE.
                                    m_RemoteSequenzeNumber++;
                                    CMultiStream tmpStream;
                                    lock(m_Streams) {
                                        // The sequence is counted as accepted even when no stream
                                        // has this ID. The NACK then ends the peer's Send without
                                        // a resend.
                                        if(m_Streams.TryGetValue(m_ReceiveMessage.StreamID, out tmpStream)) {
                                            tmpStream.StoreReceivedData(tmpPayload);
                                            SendControlMessage((Byte)MULTI_STREAM_CONTROL_FLAG.ACK);
                                        } else {
                                            SendControlMessage((Byte)MULTI_STREAM_CONTROL_FLAG.NACK);
                                        }
                                    }                                    
                                    break;
                                default: //INSUFFICIENT SEQUENCE. RESET STREAM
                                    // A gap in sequence numbers drops the connection: the peer is
                                    // told to resync, and every local stream is marked reset by
                                    // the catch below.
                                    SendControlMessage((Byte)(MULTI_STREAM_CONTROL_FLAG.SYNC | MULTI_STREAM_CONTROL_FLAG.NACK));
                                    m_ConnectedEvent.Reset();
                                    m_IsConnected = false;
                                    throw new CStreamResetException();								    
                            }
                            break;
                        case (Byte)MULTI_STREAM_CONTROL_FLAG.ACK:
                            // Replies whose sequence is not the frame Send is waiting for are
                            // stale and ignored.
                            if(m_ReceiveMessage.SequenzeNumber == m_LocalSequenzeNumber) {
                                m_AckReceivedEvent.Set();
                            }
                            break;
                        case (Byte)MULTI_STREAM_CONTROL_FLAG.NACK:
                            if(m_ReceiveMessage.SequenzeNumber == m_LocalSequenzeNumber) {
                                m_NAckReceivedEvent.Set();
                            }
                            break;
                        case (Byte)MULTI_STREAM_CONTROL_FLAG.CORRUPTED:
                            if(m_ReceiveMessage.SequenzeNumber == m_LocalSequenzeNumber) {
                                m_CorruptedReceivedEvent.Set();
                            }
                            break;
                        case (Byte)MULTI_STREAM_CONTROL_FLAG.SYNC:
                            // A sync request carries the peer's last used sequence, so its next
                            // data frame is seen as 1. Answering with the last used local sequence
                            // lets the peer expect m_LocalSequenzeNumber plus one next.
                            m_RemoteSequenzeNumber = m_ReceiveMessage.SequenzeNumber;
                            // The reply echoes the SYNC's sequence number and carries our local
                            // sequence as a one-byte payload, which the peer takes as its remote
                            // sequence.
                            SendSyncAckMessage();
                            m_IsConnected = true;
                            m_ConnectedEvent.Set();
                            tmpInvalidProtocolCounter = 0;
                            break;
                        case (Byte)(MULTI_STREAM_CONTROL_FLAG.SYNC | MULTI_STREAM_CONTROL_FLAG.ACK):
                            // The one-byte payload is the peer's last used sequence, so its next
                            // data frame yields a difference of 1.
                            if(m_ReceiveMessage.PayloadSize == 1) {
                                m_RemoteSequenzeNumber = tmpPayload[0];
                                m_IsConnected = true;
                                m_ConnectedEvent.Set();
                                tmpInvalidProtocolCounter = 0;
                            }                            
                            break;
                        case (Byte)(MULTI_STREAM_CONTROL_FLAG.SYNC | MULTI_STREAM_CONTROL_FLAG.NACK):
                            // The peer asked for a resync, so a SYNC frame with our sequence is
                            // sent back using the reused receive header, and the connection is
                            // dropped until the handshake completes.
                            m_ReceiveMessage.SequenzeNumber = m_LocalSequenzeNumber;
                            m_ReceiveMessage.ControlFlags = (Byte)MULTI_STREAM_CONTROL_FLAG.SYNC;
                            m_ReceiveMessage.PayloadSize = 0;
                            m_ReceiveMessage.PayloadCrc32 = 0;
                            m_IsConnected = false;
                            m_ConnectedEvent.Reset();
                            tmpInvalidProtocolCounter++;

                            // Counts SYNC|NACK frames since the last completed handshake. Reaching
                            // ERROR_COUNT_MAX closes the protocol through the general catch.
                            if(tmpInvalidProtocolCounter >= (Int32)MULTI_STREAM_CONFIG.ERROR_COUNT_MAX) {
                                throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
                            }

                            lock(m_SendRoot) {
                                m_BaseStream.OutputTimeout = -1;
                                m_BaseStream.Put(m_ReceiveMessage);
                                m_BaseStream.Flush();
                            }

                            // Marks every local stream reset, because data from before the resync
                            // may be lost.
                            throw new CStreamResetException();
                        default:
                            break;
                    }
                } catch(TimeoutException) {
                    continue;
                } catch(CStreamResetException) {
                    lock(m_Streams) {
                        foreach(CMultiStream tmpStream in m_Streams.Values) {
                            tmpStream.IsResetted = true;
                        }
                    }
                } catch(System.Threading.ThreadAbortException) {
                    Close();
                    continue;
                } catch {
                    Close();
                    continue;
                }				
			}
        }

        /// <summary>
        /// Wakes every blocked reader with a closed error. Clearing m_Running ends the receive
        /// loop, and the closed event both fails a pending Send and lets Reset go ahead.
        /// </summary>
        private void Close() {
            lock(m_Streams) {
                foreach(CMultiStream tmpStream in m_Streams.Values) {
                    tmpStream.IsClosed = true;
                }
            }

            m_IsConnected = false;	
            m_Running = false;
            m_ClosedEvent.Set();
        }

        /// <summary>
        /// Reuses the header just received, so its stream ID and sequence number are echoed. This
        /// is how an ACK names the frame it acknowledges.
        /// </summary>
        private void SendControlMessage(Byte p_ControlFlags) {
            m_ReceiveMessage.ControlFlags = p_ControlFlags;
            m_ReceiveMessage.PayloadSize = 0;
            m_ReceiveMessage.PayloadCrc32 = 0;
            lock(m_SendRoot) {
                m_BaseStream.OutputTimeout = -1;
                m_BaseStream.Put(m_ReceiveMessage);
                m_BaseStream.Flush();
            }
        }

        /// <summary>
        /// Sends SYNC|ACK with our current local sequence as its only payload byte, with a CRC over
        /// that byte.
        /// </summary>
        private void SendSyncAckMessage() {
            Byte[] tmpPayload = { m_LocalSequenzeNumber };
            m_ReceiveCrc32.ResetCRC();
            m_ReceiveCrc32.AppendBlock(tmpPayload, tmpPayload.Length);
            m_ReceiveMessage.PayloadSize = (Byte)tmpPayload.Length;
            m_ReceiveMessage.PayloadCrc32 = m_ReceiveCrc32.GetCRC();
            m_ReceiveMessage.ControlFlags = (Byte)(MULTI_STREAM_CONTROL_FLAG.SYNC | MULTI_STREAM_CONTROL_FLAG.ACK);
            lock(m_SendRoot) {
                m_BaseStream.OutputTimeout = -1;
                m_BaseStream.Put(m_ReceiveMessage);
                m_BaseStream.Put(tmpPayload, tmpPayload.Length);
                m_BaseStream.Flush();
            }
        }

        /// <summary>
        /// A header without payload counts as valid, with null data. Otherwise exactly PayloadSize
        /// bytes are read and checked against the header's CRC.
        /// </summary>
        private Boolean ReceiveMessageData(out Byte[] p_ReceivedData) {
            if(m_ReceiveMessage.PayloadSize == 0) {
                p_ReceivedData = null;
                return true;
            }

            p_ReceivedData = new Byte[m_ReceiveMessage.PayloadSize];
            m_BaseStream.Get(p_ReceivedData, m_ReceiveMessage.PayloadSize);

            Boolean tmpResult;
            m_ReceiveCrc32.ResetCRC();
            m_ReceiveCrc32.AppendBlock(p_ReceivedData, m_ReceiveMessage.PayloadSize);
            tmpResult = (m_ReceiveCrc32.GetCRC() == m_ReceiveMessage.PayloadCrc32);
            if(!tmpResult) {
                p_ReceivedData = null;
            }

            return tmpResult;
        }

        /// <summary>
        /// Reads one header-sized window, then slides it one byte at a time until it deserializes
        /// without error. This finds the next frame boundary after noise or a partial frame.
        /// </summary>
        private void SeekMessage() {
            List<Byte> tmpMessageChunk = new List<Byte>();
            Byte[] tmpBuffer = new Byte[(Int32)MULTI_STREAM_CONFIG.MESSAGE_SIZE];
            Byte tmpInputByte;

            m_BaseStream.Get(tmpBuffer, tmpBuffer.Length);
            tmpMessageChunk.Clear();
            tmpMessageChunk.AddRange(tmpBuffer);

            while(true) {
                try {
                    // Serialization or corruption errors only mean the window is not at a header
                    // yet. Other exceptions, such as a read timeout, reach Receive.
                    CArchive.DeserializeFromBuffer(m_ReceiveMessage, tmpMessageChunk.ToArray(), (Int32)MULTI_STREAM_CONFIG.MESSAGE_SIZE);
                    break;
                } catch(CSerializationException) {
                } catch(CDataCorruptedException) {                    
                }

                // Example: one stray byte before a header makes the first try fail. Dropping the
                // first byte and reading one more then lines the window up with the header.
                tmpMessageChunk.RemoveAt(0);
                m_BaseStream.Get(out tmpInputByte);
                tmpMessageChunk.Add(tmpInputByte);
            }
        }

        /// <summary>
        /// Sends one data frame with stop-and-wait delivery. It throws TimeoutException if the send
        /// lock is not free in time, CIOException CLOSED on failed sync, NACK or close, and
        /// CIOException SEND once the retries run out.
        /// </summary>
        public void Send(UInt32 p_SendStreamID, Byte[] p_Buffer, CTimeoutMonitor p_Timeout) {
            Int32 tmpConnectionTries = 0;
            if(!m_SerializeStreamSend.WaitOne(p_Timeout.GetTimeLeft())) {
                throw new TimeoutException();
            }

            try {
                // Each SYNC attempt waits the shorter of ACK_TIMEOUT and the remaining time. The
                // receive thread sets m_ConnectedEvent when the handshake completes.
                while(m_IsConnected == false) {
                    m_SendMessage.SequenzeNumber = m_LocalSequenzeNumber;
                    m_SendMessage.ControlFlags = (Byte)MULTI_STREAM_CONTROL_FLAG.SYNC;
                    m_SendMessage.PayloadSize = 0;
                    m_SendMessage.PayloadCrc32 = 0;

                    lock(m_SendRoot) {
                        m_BaseStream.OutputTimeout = p_Timeout.GetTimeLeft();
                        m_BaseStream.Put(m_SendMessage);
                        m_BaseStream.Flush();
                    }

                    if(m_ConnectedEvent.WaitOne(p_Timeout.GetMinTimeLeft((Int32)MULTI_STREAM_CONFIG.ACK_TIMEOUT))) {
                        break;
                    }

                    tmpConnectionTries++;
                    if(tmpConnectionTries >= (Int32)MULTI_STREAM_CONFIG.ERROR_COUNT_MAX) {
                        throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
                    }
                }

                // A new sequence number is used only for a new frame. Resends below reuse it, so
                // the receiver treats them as repeats and just acknowledges again.
                m_LocalSequenzeNumber++;
                m_SendCrc32.ResetCRC();
                m_SendCrc32.AppendBlock(p_Buffer, p_Buffer.Length);
                m_SendMessage.StreamID = p_SendStreamID;
                m_SendMessage.ControlFlags = 0;
                m_SendMessage.SequenzeNumber = m_LocalSequenzeNumber;
                // The length fits in one Byte. CMultiStream keeps each buffer within
                // MULTI_STREAM_CONFIG.PAYLOAD_SIZE.
                m_SendMessage.PayloadSize = (Byte)p_Buffer.Length;
                m_SendMessage.PayloadCrc32 = m_SendCrc32.GetCRC();

                // Clears signals left over from earlier frames before the first send of this
                // frame.
                m_AckReceivedEvent.Reset();
                m_NAckReceivedEvent.Reset();
                m_CorruptedReceivedEvent.Reset();

                Int32 tmpSendRetrys = 0;
                    
                // Resends the identical header and payload after a CORRUPTED reply or an ACK
                // timeout, at most ERROR_COUNT_MAX times.
                for(tmpSendRetrys = 0; tmpSendRetrys < (Int32)MULTI_STREAM_CONFIG.ERROR_COUNT_MAX; tmpSendRetrys++) {
                    lock(m_SendRoot) {
                        m_BaseStream.OutputTimeout = p_Timeout.GetTimeLeft();
                        m_BaseStream.Put(m_SendMessage);
                        m_BaseStream.OutputTimeout = p_Timeout.GetTimeLeft();
                        m_BaseStream.Put(p_Buffer, p_Buffer.Length);
                        m_BaseStream.OutputTimeout = p_Timeout.GetTimeLeft();
                        m_BaseStream.Flush();
                    }

                    // The index follows the m_ReceiveWaitEvents order: 0 ACK, 1 NACK, 2 CORRUPTED,
                    // 3 closed.
                    switch(WaitHandle.WaitAny(m_ReceiveWaitEvents, p_Timeout.GetMinTimeLeft((Int32)MULTI_STREAM_CONFIG.ACK_TIMEOUT))) {
                        case 2:     /* Message corrupted at receive side -> Retry Send */
                        case WaitHandle.WaitTimeout:    /* No Ack received -> Retry Send */
                            break;
                        case 0: //Ack Received
                            return;
                        // A NACK means the peer has no stream with this ID.
                        case 1:
                            throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
                        case 3:
                            throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
                    }
                }

                throw new CIOException(IO_EXCEPTION_ERROR.SEND);
            } finally {
                // Runs on every exit path after the mutex was taken, so a throwing Send does not
                // block later senders.
                m_SerializeStreamSend.ReleaseMutex();
            }            
        }
    }
}
