using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// C#-wrapper implementation of a USB multi-stream instance.
    /// </summary>
    public class CUSBHardwareMultiStream : IHardwareCommunicationStreamHub
    {
        /// <summary>
        /// Instance of a multi-stream protocol object.
        /// </summary>
        private CMultiStreamProtocol m_MultiStreamProtocol = new CMultiStreamProtocol();

        /// <summary>
        /// Instance of a USB base stream.
        /// </summary>
        private CUSBHardwareStream m_USBBaseStream = new CUSBHardwareStream();

        /// <summary>
        /// Open status flag of the multi-stream instance.
        /// </summary>
        private bool m_Open = false;

        /// <summary>
        /// Creates an instance of this class with the given settings.
        /// </summary>
        /// <param name="p_HIDDevice">Pointer to the USB-device which is used to create the object.</param>
        /// <param name="p_StreamID">The ID of the new stream.</param>
        public void Create(CUSBHIDDevice p_HIDDevice, uint p_StreamID)
        {
            // The base stream must be created before the protocol that wraps it.
            m_USBBaseStream.Create(p_HIDDevice, p_StreamID);
            m_MultiStreamProtocol.Create(m_USBBaseStream);
        }

        /// <summary>
        /// Acquire a logical communication stream by its unique identifier.
        /// </summary>
        /// <param name="p_ID">The unique identifier of the new stream.</param>
        /// <param name="p_Stream">Pointer to the new stream ICommunicationStream.</param>
        public void AcquireStream(uint p_ID, out ICommunicationStream p_Stream)
        {
            m_MultiStreamProtocol.AcquireStream(p_ID, out p_Stream);
        }

        /// <summary>
        /// Release a logical communication stream 
        /// </summary>
        /// <param name="p_ID">The unique identifier of the ICommunicationStream.</param>
        public void ReleaseStream(uint p_ID)
        {
            m_MultiStreamProtocol.ReleaseStream(p_ID);
        }

        /// <summary>
        /// Open the communication stream.
        /// </summary>
        /// <returns>Result value with an information about the open process.</returns>
        public HARDWARE_STREAM_RESULT Open()
        {
            // Opening an open hub does nothing and returns OK.
            if (IsOpen)
            {
                return HARDWARE_STREAM_RESULT.OK;
            }

            // The base stream is opened only if it is closed, so an already open base stream is
            // reused.
            if (!m_USBBaseStream.IsOpen)
            {
                HARDWARE_STREAM_RESULT l_Result = m_USBBaseStream.Open();
                if (l_Result != HARDWARE_STREAM_RESULT.OK)
                {
                    return l_Result;
                }
            }

            try
            {
                // A timeout during the protocol reset is reported as ERR_OPEN_FAILED. In that case
                // the base stream stays open and IsOpen stays false.
                m_MultiStreamProtocol.Reset(1000);
            }
            catch (TimeoutException)
            {
                return HARDWARE_STREAM_RESULT.ERR_OPEN_FAILED;
            }
            m_Open = true;
            return HARDWARE_STREAM_RESULT.OK;
        }

        /// <summary>
        /// Close the communication stream.
        /// </summary>
        public void Close()
        {
            // The base stream is closed before the receive thread is joined. If the thread has not
            // ended within 100 ms, it is aborted.
            m_USBBaseStream.Close();

            if (!m_MultiStreamProtocol.ReceiveThread.Join(100))
            {
                m_MultiStreamProtocol.ReceiveThread.Abort();
            }
            // The flag is cleared on every path, and Close may also be called when the hub is not
            // open.
            m_Open = false;
        }

        /// <summary>
        /// Indicates wether the stream (hub) is open or closed.
        /// </summary>
        /// <value>true, if open, false otherwise.</value>
        public bool IsOpen
        {
            get { return m_Open; }
        }

        /// <summary>
        /// Unique IString-identifier value of the communication stream. Use IClassInformation to ask for type information.
        /// </summary>
        /// <value>Unique identifier of the communication stream.</value>
        public string ID
        {
            get { return m_USBBaseStream.ID; }
        }

        /// <summary>
        /// Clear text description value of the communication stream.
        /// </summary>
        /// <value>Description of the communication stream.</value>
        public string Description
        {
            get { return m_USBBaseStream.Description; }
        }
    }
}
