namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;
    using System.Diagnostics;


    /// <summary>CUSBHardwareStream implements the methods for accessing a USB
    /// hardware device.</summary>
    public class CUSBHardwareStream : CIOStreamToBuffer, IHardwareCommunicationStream
    {
        /// <summary>
        /// Each report carries at most this many bytes: one length byte plus up to 62 payload
        /// bytes.
        /// </summary>
        private static readonly int m_MaxDataSize = 63;


        /// <summary>Creates a new hardware communication stream.</summary>
        /// <param name="p_HIDDevice">A HID Device.</param>
        /// <param name="p_StreamID">A stream ID.</param>
        public void Create(CUSBHIDDevice p_HIDDevice, uint p_StreamID)
        {
            Create();
            m_HIDDevice   = p_HIDDevice;
            m_StreamID    = p_StreamID;
        }


        /// <summary>Opens this hardware communication stream.</summary>
        /// <remarks>Each open call must be balanced by a corresponding
        /// <see cref="Close"/> call.</remarks>
        /// <returns>HARDWARE_STREAM_RESULT.OK on success.</returns>
        public HARDWARE_STREAM_RESULT Open()
        {
            lock (m_RootSync)
            {
                m_HIDDevice.Open();
                return HARDWARE_STREAM_RESULT.OK;

            }
        }


        /// <summary>Closes this hardware communication stream.</summary>
        /// <remarks>Each close call must balance a corresponding
        /// <see cref="Open"/> call.</remarks>
        public void Close()
        {
            lock (m_RootSync)
            {
                // Close is skipped when the device is not open, so an unbalanced Close does
                // nothing.
                if ((m_HIDDevice != null) && (m_HIDDevice.ConnectionState == DEVICE_CONNECTION_STATE.OPEN))
                {
                    m_HIDDevice.Close();
                }
            }
        }


        /// <summary>Gets a value indicating whether the hardware
        /// communication stream is open.</summary>
        public bool IsOpen
        {
            get
            {
                // An open device with zero output length still counts as closed, which makes Send
                // and Recv throw.
                return (m_HIDDevice != null) &&
                       (m_HIDDevice.ConnectionState == DEVICE_CONNECTION_STATE.OPEN) && (m_HIDDevice.OutputLength > 0);
            }
        }


        /// <summary>Gets the hardware communication stream ID.
        /// </summary>
        public string ID
        {
            get
            {
                return m_HIDDevice.DevicePath;
            }
        }


        /// <summary>Gets the hardware communication stream description.
        /// </summary>
        public string Description
        {
            get
            {
                return DESCRIPTION;
            }
        }


        /// <summary>Gets the number of bytes to be read.</summary>
        /// <returns>Number of bytes.</returns>
        public override int GetCount()
        {
            return m_GetByteCount;
        }


        /// <summary>Prepares the input stream for a read.</summary>
        protected override void StartReadStream()
        {
            m_GetByteCount = 0;
        }


        /// <summary>Input data from the stream.</summary>
        /// <param name="p_Buffer">Pointer to input buffer.</param>
        /// <param name="p_BufferSize">Size of input buffer.</param>
        /// <remarks>The method blocks until p_BufferSize bytes could be read
        /// from the stream.
        /// Size of p_Buffer must be equal to or greater than p_BufferSize.
        /// The number of valid bytes in p_Buffer is p_BufferSize.</remarks>
        public override void GetData(byte[] p_Buffer, int p_BufferSize)
        {
            int l_GetByteCount  = 0;

            while (l_GetByteCount < p_BufferSize)
            {
                // Loops until a usable report arrives; a report with an impossible length byte is
                // dropped and another is read.
                while (m_ReceiveBuffer == null)
                {
                    byte l_RecvReportID;

                    RecvReport(out l_RecvReportID, out m_ReceiveBuffer);

                    if (m_ReceiveBuffer != null)
                    {
                        // Byte 0 of each report is the payload length, so payload starts at index
                        // 1.
                        m_ReceiveBufferReadPos      = 1;
                        m_ReceiveBufferByteCount = m_ReceiveBuffer[0];

                        // Example: a length byte of 70 in a 64-byte report would read past the
                        // end, so the report is discarded.
                        if (m_ReceiveBufferByteCount + 1 > m_ReceiveBuffer.Length)
                        {
                            Debug.WriteLine("Error: HID Stream: The data buffer seems to be invalid.");
                            m_ReceiveBuffer = null;
                        }
                    }
                }

                //
                // Calculate the number of bytes to be copied...
                //

                int l_AvailableBytesPerPayload  = m_ReceiveBufferByteCount + 1 - m_ReceiveBufferReadPos;

                int l_GetBytes      = p_BufferSize - l_GetByteCount;
                if (l_GetBytes > l_AvailableBytesPerPayload)
                {
                    l_GetBytes  = l_AvailableBytesPerPayload;
                }

                if (l_GetBytes != 0)
                {
                    if (l_GetBytes > p_BufferSize)
                    {
                        l_GetBytes  = p_BufferSize;
                    }

                    //
                    // Copy receive buffer to get buffer.
                    //

                    Array.Copy(
                        m_ReceiveBuffer     , 
                        m_ReceiveBufferReadPos   ,
                        p_Buffer            , 
                        l_GetByteCount      , 
                        l_GetBytes);

                    //
                    // Update number of valid bytes read.
                    //
                    l_GetByteCount                  += l_GetBytes;
                    m_ReceiveBufferReadPos          += l_GetBytes;
                    m_GetByteCount                  += l_GetBytes;
                }

                // The report is used up once the read position passes the last payload byte, so
                // the next pass fetches a new one.
                if (m_ReceiveBufferByteCount + 1 <= m_ReceiveBufferReadPos)
                {
                    m_ReceiveBuffer = null;
                }
            }
        }


        /// <summary>Synchronizes this hardware communication stream.</summary>
        public override void Sync()
        {
            // Resets the read state so a half-consumed report is not reused after draining.
            m_ReceiveBuffer          = null;
            m_ReceiveBufferByteCount = 0;
            m_ReceiveBufferReadPos   = 0;


            byte[] l_RecvReport;
            byte l_RecvReportID;
            int l_InputTimeout = InputTimeout;
            try
            {

                // A 1 ms timeout makes the drain loop end quickly; it stops only when RecvReport
                // throws TimeoutException.
                InputTimeout    = 1;
                for (;;)
                {
                    RecvReport(out l_RecvReportID, out l_RecvReport);
                }
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                // The original timeout is restored also when another exception ends the drain.
                InputTimeout    = l_InputTimeout;
            }
        }


        /// <summary>Outputs data to a stream.</summary>
        /// <param name="p_Buffer">Pointer to output buffer.</param>
        /// <param name="p_BufferSize">Size of output buffer.</param>
        /// <remarks>The method sends all bytes to the device. Internal buffering is used before sending.
        /// Make sure to call Flush to ensure that all pending data is sent.
        /// </remarks>
        public override void PutData(byte[] p_Buffer, int p_BufferSize)
        {
            int l_PutByteCount  = 0;

            while (l_PutByteCount < p_BufferSize)
            {
                // Room left in the send buffer: 63 minus the length byte minus bytes already
                // queued, so at most 62.
                int l_PutBytes  = m_MaxDataSize - 1 - m_SendBufferWritePos;
                if (l_PutBytes > p_BufferSize - l_PutByteCount)
                {
                    l_PutBytes  = p_BufferSize - l_PutByteCount;
                }

                // Payload is written from index 1 because index 0 is filled with the length in
                // Flush.
                Array.Copy(
                    p_Buffer        , 
                    l_PutByteCount  , 
                    m_SendBuffer    , 
                    m_SendBufferWritePos + 1, 
                    l_PutBytes);

                l_PutByteCount              += l_PutBytes;
                m_SendBufferWritePos  += l_PutBytes;

                // The buffer is flushed only when more data is still waiting; the final partial
                // chunk stays queued until Flush.
                if (l_PutByteCount < p_BufferSize)
                {
                    Flush();
                }
            }
        }


        /// <summary>Flushes the internal output buffer.</summary>
        public override void Flush()
        {
            // An empty buffer sends nothing, so repeated Flush calls are harmless.
            if (m_SendBufferWritePos == 0)
            {
                return;
            }

            //
            // Store the length in the first byte of the send buffer.
            //
            m_SendBuffer[0]    = (byte)m_SendBufferWritePos;

            //
            // Get appropriate report.
            //
            for (byte l_Index = 0; l_Index < m_ReportPayloadSize.Length; l_Index++)
            {
                // Picks the first report whose payload size exceeds the queued count; e.g. 12
                // bytes fails 8, matches 16 at index 1, giving report ID (1+1)*2 = 4.
                if (m_ReportPayloadSize[l_Index] > m_SendBufferWritePos)
                {
                    l_Index++;
                    l_Index     *= 2;

                    //
                    // Send data & reset buffer.
                    //
                    SendReport(l_Index, m_SendBuffer);
                    m_SendBufferWritePos  = 0;
                    return;
                }
            }

            // The buffer is cleared before throwing so the queued data is dropped rather than
            // retried.
            m_SendBufferWritePos  = 0;
            throw new CIOException();
        }


        /// <summary>Gets the stream ID.</summary>
        public uint StreamID
        {
            get
            {
                return m_StreamID;
            }
        }


        /// <summary>
        /// Gets or sets the input timeout.
        /// </summary>
        public int InputTimeout
        {
            get
            {
                return m_InputTimeout;
            }
            set
            {
                m_InputTimeout  = value;
            }
        }


        /// <summary>
        /// Gets or sets the output timeout.
        /// </summary>
        public int OutputTimeout
        {
            get
            {
                return m_OutputTimeout;
            }
            set
            {
                m_OutputTimeout  = value;
            }
        }


        /// <summary>Sends a report.</summary>
        /// <param name="p_ReportID">Stream ID.</param>
        /// <param name="p_ReportData">Pointer to an array of data bytes.
        /// </param>
        private void SendReport(byte p_ReportID, byte[] p_ReportData)
        {
            if (IsOpen)
            {
                m_HIDDevice.SendTimeoutMs   = OutputTimeout;
                m_HIDDevice.SendReport(p_ReportID, p_ReportData);
            }
            else
            {
                throw new CIOException();
            }
        }


        /// <summary>Receives a report.</summary>
        /// <param name="p_ReportID">Returns stream ID.</param>
        /// <param name="p_ReportData">Returns an array of data bytes.</param>
        private void RecvReport(out byte p_ReportID, out byte[] p_ReportData)
        {
            if (IsOpen)
            {
                m_HIDDevice.RecvTimeoutMs   = InputTimeout;
                m_HIDDevice.RecvReport(out p_ReportID, out p_ReportData);
            }
            else
            {
                throw new CIOException(IO_EXCEPTION_ERROR.CLOSED);
            }
        }


        private object m_RootSync   = new object();
        private byte[] m_SendBuffer = new byte[m_MaxDataSize];

        /// <summary>
        /// Payload sizes of the report IDs 2, 4, 6 and 8, chosen in Flush.
        /// </summary>
        private readonly byte[] m_ReportPayloadSize         =  {0x08, 0x10, 0x20, (byte)m_MaxDataSize};

        private int m_InputTimeout                          = 1000;
        private int m_OutputTimeout                         = 1000;
        /// <summary>
        /// Starts at 1 to skip the length byte of the first report.
        /// </summary>
        private int m_ReceiveBufferReadPos                  = 1;

        private const string DESCRIPTION                    = "USB HID Device";

        private CUSBHIDDevice m_HIDDevice;
        private uint m_StreamID;
        private byte[] m_ReceiveBuffer;
        private int m_ReceiveBufferByteCount;
        private int m_GetByteCount;
        private int m_SendBufferWritePos;
    }
}
