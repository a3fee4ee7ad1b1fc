/*
 * Gives a single logical byte stream on top of a shared CMultiStreamProtocol, identified by a
 * numeric stream ID. Writes collect in m_SendBuffer and go to the protocol in chunks of at most
 * MULTI_STREAM_CONFIG.PAYLOAD_SIZE bytes: full chunks as PutData fills them, the rest on Flush.
 * The protocol's receive thread calls StoreReceivedData from its own thread. GetData blocks on
 * three events until enough bytes are present, the stream is closed, the stream is reset, or the
 * input timeout runs out. The protocol also sets IsClosed and IsResetted from its receive thread,
 * and each setter signals an event so a blocked reader wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VELRORA.DEVICE_FRAMEWORK {
    public class CMultiStream : CIOStreamToBuffer, ICommunicationStream {
        private CMultiStreamProtocol m_Protocol;
        private UInt32 m_StreamID;

        private CTimeoutMonitor m_InputTimeoutMonitor = new CTimeoutMonitor();
        private CTimeoutMonitor m_OutputTimeoutMonitor = new CTimeoutMonitor();
        /// <summary>
        /// Each read or write operation passes these timeouts to a fresh CTimeoutMonitor in
        /// StartReadStream or StartWriteStream.
        /// </summary>
        private Int32 m_InputTimeout = -1;
        private Int32 m_OutputTimeout = -1;

        private List<Byte> m_SendBuffer = new List<Byte>();
        private List<Byte> m_ReceiveBuffer = new List<Byte>();
        /// <summary>
        /// Bytes delivered by the last GetData, including a partial delivery on timeout.
        /// StartReadStream sets it back to zero.
        /// </summary>
        private Int32 m_ReadByteCount;

        private Boolean m_IsClosed;
        private Boolean m_IsResetted;
        private ManualResetEvent m_ClosedEvent = new ManualResetEvent(false);
        private AutoResetEvent m_ResetEvent = new AutoResetEvent(false);
        private AutoResetEvent m_DataReceivedEvent = new AutoResetEvent(false);
        private WaitHandle[] m_DataWaitEvents;

        public CMultiStream() {
            // The order is relied on by GetData: index 0 is closed, 1 is reset and 2 is data.
            m_DataWaitEvents = new WaitHandle[] { m_ClosedEvent, m_ResetEvent, m_DataReceivedEvent };
        }

        public void Create(CMultiStreamProtocol p_Protocol, UInt32 p_StreamID) {
            base.Create();
            m_Protocol = p_Protocol;
            m_StreamID = p_StreamID;
        }

        /// <summary>
        /// Sends whatever PutData left behind, on a new output timeout. The buffer is cleared even
        /// if Send throws, so bytes from a failed flush are dropped.
        /// </summary>
        public override void Flush() {
            if(m_SendBuffer.Count == 0) {
                return;
            }

            m_OutputTimeoutMonitor.Start(m_OutputTimeout);
            try {
                m_Protocol.Send(m_StreamID, m_SendBuffer.ToArray(), m_OutputTimeoutMonitor);
            } finally {
                m_SendBuffer.Clear();
            }
        }

        /// <summary>
        /// Drops all received bytes that have not been read yet. After a reset it discards data
        /// from before the resync.
        /// </summary>
        public override void Sync() {
            lock(m_ReceiveBuffer) {
                m_ReceiveBuffer.Clear();
            }
        }

        public override int GetCount() {
            return m_ReadByteCount;
        }

        /// <summary>
        /// Runs on the protocol's receive thread. The event is set inside the same lock that
        /// GetData uses for its check, so data can't slip in between that check and the event
        /// reset.
        /// </summary>
        public void StoreReceivedData(Byte[] p_Buffer) {
            lock(m_ReceiveBuffer) {
                m_ReceiveBuffer.AddRange(p_Buffer);
                m_DataReceivedEvent.Set();
            }
        }

        public UInt32 StreamID {
            get { return m_StreamID; }
        }

        public Int32 InputTimeout {
            get { return m_InputTimeout; }
            set { m_InputTimeout = value; }
        }

        public Int32 OutputTimeout {
            get { return m_OutputTimeout; }
            set { m_OutputTimeout = value; }
        }

        protected override void StartReadStream() {
            m_InputTimeoutMonitor.Start(m_InputTimeout);
            m_ReadByteCount = 0;
        }

        protected override void StartWriteStream() {
            m_OutputTimeoutMonitor.Start(m_OutputTimeout);
        }

        /// <summary>
        /// Delivers exactly p_BufferSize bytes or throws. A pending reset is reported once: the
        /// flag is cleared, unread data is discarded and CStreamResetException is raised.
        /// </summary>
        public override void GetData(byte[] p_Buffer, int p_BufferSize) {
            if(IsClosed) {
                throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
            }

            if(IsResetted) {
                IsResetted = false;
                Sync();
                throw new CStreamResetException();
            }

            try {
                Int32 tmpWaitIndex;
                while(true) {
                    lock(m_ReceiveBuffer) {
                        if(p_BufferSize <= m_ReceiveBuffer.Count) {                            
                            break;
                        }

                        // Cleared inside the lock after the count was found too small. Any later
                        // StoreReceivedData sets it again, so the wait below sees it.
                        m_DataReceivedEvent.Reset();
                    }

                    // Each wakeup re-checks the count. Several small deliveries may be needed
                    // before enough bytes are present.
                    tmpWaitIndex = WaitHandle.WaitAny(m_DataWaitEvents, m_InputTimeoutMonitor.GetTimeLeft());

                    if(tmpWaitIndex == 0) {
                        throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
                    }

                    if(tmpWaitIndex == 1) {
                        IsResetted = false;
                        Sync();
                        throw new CStreamResetException();
                    }

                    // Only WaitTimeout gets here. It is handled by the catch below, which hands
                    // out what has arrived.
                    if(tmpWaitIndex != 2) {
                        throw new TimeoutException();
                    }
                }

                // Worked example: with 10 bytes buffered and p_BufferSize 4, bytes 0 to 3 are
                // copied and removed, leaving 6 for the next read.
                lock(m_ReceiveBuffer) {
                    for(Int32 i = 0; i < p_BufferSize; i++) {
                        p_Buffer[i] = m_ReceiveBuffer[i];
                    }

                    m_ReadByteCount = p_BufferSize;
                    m_ReceiveBuffer.RemoveRange(0, p_BufferSize);
                }
            } catch(TimeoutException ex) {
                lock(m_ReceiveBuffer) {
                    Int32 tmpSizeCopy = Math.Min(m_ReceiveBuffer.Count, p_BufferSize);
                    for(Int32 i = 0; i < tmpSizeCopy; i++) {
                        p_Buffer[i] = m_ReceiveBuffer[i];
                    }

                    m_ReadByteCount = tmpSizeCopy;
                    m_ReceiveBuffer.RemoveRange(0, tmpSizeCopy);
                }

                throw ex;
            }
        }

        /// <summary>
        /// Worked example with PAYLOAD_SIZE 100 and an empty send buffer: 250 bytes send 100, send
        /// 100 and keep 50 for Flush. The send only happens while more input remains, so a chunk
        /// that fills the buffer exactly stays buffered too.
        /// </summary>
        public override void PutData(byte[] p_Buffer, int p_BufferSize) {
            if(IsClosed) {
                throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
            }

            Int32 tmpByteCounter = 0;
            Int32 tmpChunkSize;

            while(tmpByteCounter < p_BufferSize) {
                // When the buffer is already full, this is 0. Nothing is added, and the full
                // buffer is sent before the next pass.
                tmpChunkSize = (Int32)MULTI_STREAM_CONFIG.PAYLOAD_SIZE - m_SendBuffer.Count;
                if(tmpChunkSize > p_BufferSize - tmpByteCounter) {
                    tmpChunkSize = p_BufferSize - tmpByteCounter;
                }

                m_SendBuffer.AddRange(p_Buffer.Skip(tmpByteCounter).Take(tmpChunkSize));
                tmpByteCounter += tmpChunkSize;

                if(tmpByteCounter < p_BufferSize) {
                    m_Protocol.Send(m_StreamID, m_SendBuffer.ToArray(), m_OutputTimeoutMonitor);
                    m_SendBuffer.Clear();
                }                
            }
        }

        /// <summary>
        /// The setter mirrors the flag into m_ClosedEvent, a manual-reset event. A closed stream
        /// therefore wakes every waiting reader until it is reopened.
        /// </summary>
        public Boolean IsClosed {
            get { 
                lock(this) {
                    return m_IsClosed; 
                }
            }
            set {
                lock(this) {
                    m_IsClosed = value;
                    if(m_IsClosed) {
                        m_ClosedEvent.Set();
                    } else {
                        m_ClosedEvent.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Uses an auto-reset event, so one wait consumes the signal. GetData also clears the flag
        /// itself when it reports the reset.
        /// </summary>
        public Boolean IsResetted {
            get {
                lock(this) {
                    return m_IsResetted;
                }
            }
            set {
                lock(this) {
                    m_IsResetted = value;
                    if(m_IsResetted) {
                        m_ResetEvent.Set();
                    } else {
                        m_ResetEvent.Reset();
                    }
                }
            }
        }
    }
}
