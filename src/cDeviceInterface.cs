/*
 * Connects to a device through a hardware stream hub and sets up a ROC client on one stream
 * acquired from it, with a framework identification object registered on that client. Create must
 * run first: it stores the hub, opens it and builds the client. Reload later reopens the same hub
 * and asks the client to reload its server objects. When setup fails, the hub is closed again and
 * the call returns ERR_OPEN_FAIL. A static counter tracks how many instances have been
 * constructed.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>Represents a hardware device.</summary>
    public class CDeviceInterface : IDeviceInterface
    {
        /// <summary>Creates the framework protocol objects and the framework identification.</summary>
        /// <param name="p_HardwareStreamHub">A hardware communication stream hub.</param>
        /// <returns>DEVICE_INTERFACE_RESULT.OK on success.</returns>
        public DEVICE_INTERFACE_RESULT Create(IHardwareCommunicationStreamHub p_HardwareStreamHub)
        {
            // The hub is stored before Open is tried, so after a failed Create a later Reload
            // still finds a non-null hub to reopen.
            m_HardwareStreamHub = p_HardwareStreamHub;

            m_ROCClient             = new CROCClient();
            m_FrameworkIdentification  = new CFrameworkIdentification();

            if (m_HardwareStreamHub.Open() != HARDWARE_STREAM_RESULT.OK)
            {
                return DEVICE_INTERFACE_RESULT.ERR_OPEN_FAIL;
            }

            // The framework stream is acquired with uint.MaxValue as its ID, and the ROC client
            // created next runs on this stream.
            m_HardwareStreamHub.AcquireStream(uint.MaxValue, out m_FrameworkStream);

            try
            {
                m_ROCClient.Create(m_FrameworkStream);

                m_FrameworkIdentification.Create();
                m_ROCClient.RegisterObject(m_FrameworkIdentification);
            }
            catch (CROCProtocolException)
            {
                // Both ROC exception kinds undo the Open above before reporting ERR_OPEN_FAIL, so
                // a failed Create leaves the hub closed.
                m_HardwareStreamHub.Close();
                return DEVICE_INTERFACE_RESULT.ERR_OPEN_FAIL;
            }
            catch (CROCException)
            {
                m_HardwareStreamHub.Close();
                return DEVICE_INTERFACE_RESULT.ERR_OPEN_FAIL;
            }

            return DEVICE_INTERFACE_RESULT.OK;
        }


        /// <summary>Reloads all protocol objects from the device.</summary>
        /// <remarks>This method should be used after the device has been
        /// reconnected.</remarks>
        /// <returns>DEVICE_INTERFACE_RESULT.OK on success.</returns>
        public DEVICE_INTERFACE_RESULT Reload()
        {
            CDebug.Enter();
            // The finally block pairs CDebug.Leave with the Enter above on every exit, including
            // the early returns and any exception not caught below.
            try
            {
                // A null hub means Create was never called, so there is nothing to reopen.
                if (m_HardwareStreamHub == null)
                {
                    return DEVICE_INTERFACE_RESULT.ERR_GENERAL;
                }

                if (m_HardwareStreamHub.Open() != HARDWARE_STREAM_RESULT.OK)
                {
                    return DEVICE_INTERFACE_RESULT.ERR_OPEN_FAIL;
                }

                CDebug.Out("m_HardwareStreamHub.Open successful");

                try
                {
                    CDebug.Out("CDeviceInterface::Reload: Calling m_ROCClient.ReloadServerObjects");
                    m_ROCClient.ReloadServerObjects();
                    CDebug.Out("CDeviceInterface::Reload: m_ROCClient.ReloadServerObjects successful");
                }
                catch (CROCProtocolException)
                {
                    // Only CROCProtocolException is handled here; the hub is closed again so that
                    // a failed reload does not leave it open.
                    CDebug.Out("CDeviceInterface::Reload: m_ROCClient.ReloadServerObjects failed, calling m_HardwareStreamHub.Close");
                    m_HardwareStreamHub.Close();
                    CDebug.Out("CDeviceInterface::Reload: m_HardwareStreamHub.Close successful");
                    return DEVICE_INTERFACE_RESULT.ERR_OPEN_FAIL;
                }
            }
            finally
            {
                CDebug.Leave();
            }

            return DEVICE_INTERFACE_RESULT.OK;
        }



        /// <summary>Gets the framework identification.</summary>
        public IFrameworkIdentification FrameworkIdentification
        {
            get { return m_FrameworkIdentification; }
        }


        /// <summary>Gets the communication stream hub.</summary>
        public ICommunicationStreamHub MultiStreamHub
        {
            // MultiStreamHub and HardwareHandle return the same hub object, seen through two
            // different interfaces.
            get { return m_HardwareStreamHub; }
        }


        /// <summary>Gets the hardware communication stream hub.</summary>
        public IHandle HardwareHandle
        {
            get
            {
                return m_HardwareStreamHub;
            }
        }


        /// <summary>Gets the ROC Framework client.</summary>
        public IROCClient ROCFrameworkClient
        {
            get
            {
                return m_ROCClient;
            }
        }


        /// <summary>Gets the device sequence number.</summary>
        public static uint SequenceNumber
        {
            get
            {
                return m_SequenceNumber;
            }
        }
        /// <summary>
        /// Shared by all instances and incremented in each constructor, so it counts constructions
        /// rather than anything on the device side.
        /// </summary>
        private static uint m_SequenceNumber = 0;


        /// <summary>The default constructor increments the sequence number.</summary>
        public CDeviceInterface()
        {
            // unchecked lets the counter wrap from uint.MaxValue to 0 instead of throwing, even in
            // a checked build.
            unchecked
            {
                m_SequenceNumber++;
            }
        }

        public override string ToString()
        {
            // The static counter is appended, so every instance shows the total count at call time
            // rather than a number of its own.
            return base.ToString() + "Sequence Number: " + m_SequenceNumber.ToString();
        }

        private CFrameworkIdentification m_FrameworkIdentification;
        private CROCClient m_ROCClient;
        public IHardwareCommunicationStreamHub m_HardwareStreamHub;
        private ICommunicationStream m_FrameworkStream;
    }
}
