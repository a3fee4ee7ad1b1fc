/*
 * Represents one framework device reached through a device interface. Create stores the manager
 * and interface, then Enumerate asks the interface's identification service for run mode, unique
 * ID, group, serial number and firmware version. Reload reloads the interface and then runs
 * Enumerate again. Equality and hashing both use the unique ID, so two instances that report the
 * same ID compare equal. Close hands the device back to its manager.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System.Text;

    public class CFrameworkDevice : IFrameworkDevice
    {

        /// <summary>
        /// Null until Create sets it to an empty string. GetHashCode and the equality operator read
        /// it, so Create must run before this object is compared or hashed.
        /// </summary>
        private string m_UniqueID;
        private IDeviceInterface m_Interface = null;
        private CDeviceGroup m_DeviceGroup = new CDeviceGroup();
        private CSerialNumber m_SerialNumber = new CSerialNumber();
        private CVersionNumber m_FirmwareVersion = new CVersionNumber();
        private IDeviceManager m_DeviceManager;
        private FRAMEWORK_MODE m_OperatingMode;
        /// <summary>
        /// Used only by the lock in the Interface getter.
        /// </summary>
        private object m_SyncRoot = new object();

        public FRAMEWORK_DEVICE_RESULT Close()
        {
            // Returns OK whatever the manager does, unless Eject throws.
            this.DeviceManager.Eject(this);
            return FRAMEWORK_DEVICE_RESULT.OK;
        }

        public FRAMEWORK_DEVICE_RESULT Create(IDeviceManager p_DeviceManager, IDeviceInterface p_DeviceInterface)
        {
            this.m_DeviceManager = p_DeviceManager;
            this.m_UniqueID = "";
            this.m_Interface = p_DeviceInterface;
            return FRAMEWORK_DEVICE_RESULT.OK;
        }

        public FRAMEWORK_DEVICE_RESULT Enumerate()
        {
            if (this.Interface == null)
            {
                return FRAMEWORK_DEVICE_RESULT.ERR_NO_INTERFACE_PRESENT;
            }
            // Remembering the prior state lets the finally block close the handle only when
            // Enumerate opened it itself, so a session the caller already opened stays open.
            bool l_WasOpen = this.Interface.HardwareHandle.IsOpen;
            if (!l_WasOpen && (this.Interface.HardwareHandle.Open() != HARDWARE_STREAM_RESULT.OK))
            {
                return FRAMEWORK_DEVICE_RESULT.ERR_INTERFACE_OPEN_FAILED;
            }
            // One buffer is reused for every query below, so each result is read out of it before
            // the next GetInformation call.
            CDynamicHeapBuffer l_Buffer = new CDynamicHeapBuffer();
            try
            {
                this.m_OperatingMode = this.Interface.FrameworkIdentification.GetRunMode();
                // The unique ID is the only required field and Enumerate fails without it. If the
                // group or serial query fails, that field falls back to an empty value, and a
                // failed firmware query gives version 0.0.0.0.
                if (this.Interface.FrameworkIdentification.GetInformation(FRAMEWORK_INFORMATION.UNIQUE_ID, l_Buffer) != FRAMEWORK_IDENTIFICATION_RESULT.OK)
                {
                    return FRAMEWORK_DEVICE_RESULT.ERR_GET_UNIQUE_ID_FAIL;
                }
                // The whole buffer is decoded as ASCII, so the buffer size sets the string length.
                this.m_UniqueID = Encoding.ASCII.GetString(l_Buffer.GetBuffer());
                if (this.Interface.FrameworkIdentification.GetInformation(FRAMEWORK_INFORMATION.DEVICE_GROUP, l_Buffer) == FRAMEWORK_IDENTIFICATION_RESULT.OK)
                {
                    this.m_DeviceGroup.Create(l_Buffer.GetBuffer());
                }
                else
                {
                    this.m_DeviceGroup.Create("");
                }
                if (this.Interface.FrameworkIdentification.GetInformation(FRAMEWORK_INFORMATION.SERIAL, l_Buffer) == FRAMEWORK_IDENTIFICATION_RESULT.OK)
                {
                    this.m_SerialNumber.Create(l_Buffer.GetBuffer());
                }
                else
                {
                    this.m_SerialNumber.Create("");
                }
                if (this.Interface.FrameworkIdentification.GetInformation(FRAMEWORK_INFORMATION.FIRMWARE_VERSION, l_Buffer) == FRAMEWORK_IDENTIFICATION_RESULT.OK)
                {
                    SVersionNumber l_Version;
                    uint l_BytesRead;
                    // The version is accepted only when deserialization succeeds and consumes
                    // exactly the buffer's size, so trailing or missing bytes reject it.
                    if ((CStructConverter.Deserialize<SVersionNumber>(out l_Version, l_Buffer.GetBuffer(), 0, out l_BytesRead) == STRUCT_CONVERTER_RESULT.OK) && (l_BytesRead == l_Buffer.GetSize()))
                    {
                        this.m_FirmwareVersion.Create(l_Version);
                    }
                }
                else
                {
                    this.m_FirmwareVersion.Create(0, 0, 0, 0);
                }
                return FRAMEWORK_DEVICE_RESULT.OK;
            }
            catch (CROCProtocolException)
            {
                return FRAMEWORK_DEVICE_RESULT.ERR_INTERFACE_READ_FAILED;
            }
            finally
            {
                // Runs on every exit from the try block, including the early
                // ERR_GET_UNIQUE_ID_FAIL return.
                if (!l_WasOpen)
                {
                    this.Interface.HardwareHandle.Close();
                }
            }
        }

        public override bool Equals(object p_Object)
        {
            if (p_Object == null)
            {
                return false;
            }
            CFrameworkDevice device = p_Object as CFrameworkDevice;
            if (((object) device) == null)
            {
                return false;
            }
            // Delegates to operator ==, which compares unique IDs rather than references.
            return (this == device);
        }

        public bool Equals(CFrameworkDevice p_Device)
        {
            if (((object) p_Device) == null)
            {
                return false;
            }
            return (this == p_Device);
        }

        public override int GetHashCode()
        {
            // Follows UniqueID to match operator ==. Because Enumerate rewrites UniqueID, a
            // device's hash changes when it is enumerated.
            return this.UniqueID.GetHashCode();
        }

        public static bool operator ==(CFrameworkDevice p_Device1, CFrameworkDevice p_Device2)
        {
            // The same reference, including two nulls, is equal before any unique ID is read.
            if (((object) p_Device1) == ((object) p_Device2))
            {
                return true;
            }
            if ((((object) p_Device1) == null) || (((object) p_Device2) == null))
            {
                return false;
            }
            // Ordinal comparison, so case and every character matter, as in GetHashCode.
            return (string.CompareOrdinal(p_Device1.UniqueID, p_Device2.UniqueID) == 0);
        }

        public static bool operator !=(CFrameworkDevice p_Device1, CFrameworkDevice p_Device2)
        {
            return !(p_Device1 == p_Device2);
        }

        public FRAMEWORK_DEVICE_RESULT Reload()
        {
            CDebug.Enter();
            try
            {
                FRAMEWORK_DEVICE_RESULT l_Result;
                if (this.m_Interface == null)
                {
                    l_Result = FRAMEWORK_DEVICE_RESULT.ERR_NO_INTERFACE_PRESENT;
                }
                else if (this.m_Interface.Reload() != DEVICE_INTERFACE_RESULT.OK)
                {
                    l_Result = FRAMEWORK_DEVICE_RESULT.ERR_INTERFACE_OPEN_FAILED;
                }
                else
                {
                    // Enumerate runs only after the interface reloaded successfully, and its
                    // result becomes the result of Reload.
                    l_Result = this.Enumerate();
                }
                return l_Result;
            }
            finally
            {
                // Placing Leave in finally matches every Enter with a Leave on any return or
                // exception.
                CDebug.Leave();
            }
        }

        public IDeviceInterface Interface
        {
            get
            {
                lock (this.m_SyncRoot)
                {
                    return this.m_Interface;
                }
            }
        }

        public string UniqueID
        {
            get
            {
                return this.m_UniqueID;
            }
        }

        public CDeviceGroup DeviceGroup
        {
            get
            {
                return this.m_DeviceGroup;
            }
        }

        public IDeviceManager DeviceManager
        {
            get
            {
                return this.m_DeviceManager;
            }
        }

        public FRAMEWORK_MODE OperatingMode
        {
            get
            {
                return this.m_OperatingMode;
            }
        }

        public CSerialNumber SerialNumber
        {
            get
            {
                return this.m_SerialNumber;
            }
        }

        public CVersionNumber FirmwareVersion
        {
            get
            {
                return this.m_FirmwareVersion;
            }
        }
    }
}
