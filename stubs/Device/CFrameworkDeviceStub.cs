// Stand-in for a framework device (the device and its firmware are not here). It sits on the
// device end of a stubs/Hid report pipe, uses the library's own transport there (CUSBHIDDevice,
// CUSBHardwareMultiStream, stream uint.MaxValue) and serves the remote object protocol that
// CROCClient speaks, with the objects FrameworkIdentification and, in bootloader mode, UDFU over a
// simulated flash storage held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Usb.Win32;
using VELRORA.DEVICE_FRAMEWORK;

namespace Stubs
{
    public class CFrameworkDeviceStub
    {
        /// <summary>
        /// Storage 0 is a runnable flash; its first 16 KB hold the read-only bootloader and its
        /// last 2 KB the image configuration.
        /// </summary>
        public const byte FLASH_ID = 0;
        public const uint FLASH_START = 0x00000000;
        public const int FLASH_SIZE = 0x20000;
        public const uint BOOTLOADER_START = 0x00000000;
        public const int BOOTLOADER_SIZE = 0x4000;
        public const uint IMAGE_CONFIG_START = 0x1F800;
        public const int IMAGE_CONFIG_SIZE = 0x800;

        /// <summary>
        /// After its last answer the device lets the host read it before it resets, then stays
        /// away from the bus for REBOOT_TIME.
        /// </summary>
        private const int RESET_DELAY = 200;
        private const int REBOOT_TIME = 2500;
        private const byte FORWARD = (byte)ROC_PROTOCOL.RQ_FORWARD;

        private ushort m_VendorID;
        private ushort m_ProductID;
        private string m_HostPath;
        private FRAMEWORK_MODE m_Mode;
        private Dictionary<FRAMEWORK_INFORMATION, byte[]> m_Information = new Dictionary<FRAMEWORK_INFORMATION, byte[]>();
        private byte[] m_Flash = Enumerable.Repeat((byte)0xFF, FLASH_SIZE).ToArray();

        private volatile bool m_Stopped;
        private Thread m_Thread;
        private CUSBHardwareMultiStream m_Hub;
        private ICommunicationStream m_Stream;
        private ushort m_SelectedObject;

        public CFrameworkDeviceStub(ushort p_VendorID, ushort p_ProductID, string p_UniqueID, string p_DeviceGroup,
            string p_SerialNumber, string p_FirmwareVersion, FRAMEWORK_MODE p_Mode)
        {
            m_VendorID = p_VendorID;
            m_ProductID = p_ProductID;
            m_HostPath = String.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}#{2}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}",
                p_VendorID, p_ProductID, p_SerialNumber.ToLower());
            m_Mode = p_Mode;
            m_Information[FRAMEWORK_INFORMATION.UNIQUE_ID] = Encoding.ASCII.GetBytes(p_UniqueID);
            m_Information[FRAMEWORK_INFORMATION.DEVICE_GROUP] = Encoding.ASCII.GetBytes(p_DeviceGroup);
            m_Information[FRAMEWORK_INFORMATION.SERIAL] = Encoding.ASCII.GetBytes(p_SerialNumber);
            CVersionNumber l_Version = new CVersionNumber();
            l_Version.Create(p_FirmwareVersion);
            SetFirmwareVersion(l_Version);
        }

        public byte[] ReadMemory(uint p_Address, int p_Size)
        {
            lock (m_Flash)
            {
                byte[] l_Data = new byte[p_Size];
                Array.Copy(m_Flash, p_Address - FLASH_START, l_Data, 0, p_Size);
                return l_Data;
            }
        }

        /// <summary>
        /// Plugs the device in and starts answering the host.
        /// </summary>
        public void Plug()
        {
            m_Stopped = false;
            Connect();
        }

        /// <summary>
        /// Removes the device from the host; a reboot under way does not plug it in again.
        /// </summary>
        public void Unplug()
        {
            m_Stopped = true;
            Disconnect();
        }

        private void Connect()
        {
            lock (this)
            {
                if (m_Thread != null)
                {
                    return;
                }
                CUSBHIDDevice l_Device = new CUSBHIDDevice(Win32Hid.Plug(m_HostPath, m_VendorID, m_ProductID));
                l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(2, 8));
                l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(4, 16));
                l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(6, 32));
                l_Device.AddReportDescriptor(new CUSBHIDReportDescriptor(8, 63));
                m_Hub = new CUSBHardwareMultiStream();
                m_Hub.Create(l_Device, 0);
                if (m_Hub.Open() != HARDWARE_STREAM_RESULT.OK)
                {
                    throw new InvalidOperationException("device stub cannot open its end");
                }
                m_Hub.AcquireStream(uint.MaxValue, out m_Stream);
                m_Stream.InputTimeout = -1;
                m_Stream.OutputTimeout = -1;
                m_SelectedObject = ushort.MaxValue;

                m_Thread = new Thread(Serve);
                m_Thread.IsBackground = true;
                m_Thread.Name = "Framework device stub " + m_HostPath;
                m_Thread.Start();
            }
        }

        /// <summary>
        /// Unplugs the device and waits until its server thread has ended.
        /// </summary>
        private void Disconnect()
        {
            lock (this)
            {
                if (m_Thread == null)
                {
                    return;
                }
                Win32Hid.Unplug(m_HostPath);
                m_Hub.Close();
                if (m_Thread != Thread.CurrentThread)
                {
                    m_Thread.Join(5000);
                }
                m_Thread = null;
            }
        }

        private void Serve()
        {
            for (;;)
            {
                FRAMEWORK_MODE? l_Reboot = null;
                try
                {
                    byte l_Request;
                    m_Stream.Get(out l_Request);
                    l_Reboot = Answer((ROC_PROTOCOL)l_Request);
                    m_Stream.Flush();
                }
                catch (CIOException l_Exception)
                {
                    if (l_Exception.m_ErrorType == IO_EXCEPTION_ERROR.CLOSED)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                }

                if (l_Reboot.HasValue)
                {
                    Thread.Sleep(RESET_DELAY);
                    Disconnect();
                    Thread.Sleep(REBOOT_TIME);
                    m_Mode = l_Reboot.Value;
                    if (!m_Stopped)
                    {
                        Connect();
                    }
                    return;
                }
            }
        }

        private string[] Objects
        {
            get
            {
                return (m_Mode == FRAMEWORK_MODE.BOOTLOADER) ? new[] { "FrameworkIdentification", "UDFU" } : new[] { "FrameworkIdentification" };
            }
        }

        /// <summary>
        /// Answers one request; returns the mode to reboot into, if the request asks for it.
        /// </summary>
        private FRAMEWORK_MODE? Answer(ROC_PROTOCOL p_Request)
        {
            switch (p_Request)
            {
                case ROC_PROTOCOL.RQ_PING:
                    m_Stream.Put((byte)ROC_PROTOCOL.RQ_PING);
                    return null;

                case ROC_PROTOCOL.RQ_GET_OBJECT_LIST:
                    m_Stream.Put((byte)ROC_PROTOCOL.ACK);
                    m_Stream.Put((ushort)Objects.Length);
                    foreach (string l_Name in Objects)
                    {
                        m_Stream.Put(new CDynamicHeapBuffer(Encoding.ASCII.GetBytes(l_Name)));
                        m_Stream.Put(new CDynamicHeapBuffer(Encoding.ASCII.GetBytes("0.0.1")));
                        m_Stream.Put(new CDynamicHeapBuffer(Encoding.ASCII.GetBytes("0.0.1")));
                    }
                    return null;

                case ROC_PROTOCOL.RQ_SELECT_OBJECT:
                    ushort l_Object;
                    m_Stream.Get(out l_Object);
                    if (l_Object >= Objects.Length)
                    {
                        m_Stream.Put((byte)ROC_PROTOCOL.NACK_OBJECT_UNKNOWN);
                        return null;
                    }
                    m_SelectedObject = l_Object;
                    m_Stream.Put((byte)ROC_PROTOCOL.ACK);
                    return null;

                case ROC_PROTOCOL.RQ_FORWARD:
                    ushort l_Function;
                    m_Stream.Get(out l_Function);
                    if (m_SelectedObject >= Objects.Length)
                    {
                        m_Stream.Put((byte)ROC_PROTOCOL.NACK_OBJECT_NOT_SELECTED);
                        return null;
                    }
                    return Call(Objects[m_SelectedObject], l_Function);

                default:
                    m_Stream.Put((byte)ROC_PROTOCOL.NACK_REQUEST_UNKNOWN);
                    return null;
            }
        }

        private FRAMEWORK_MODE? Call(string p_Object, ushort p_Function)
        {
            int l_Count = (p_Object == "UDFU") ? (int)UDFU_FUNCTION.COUNT : (int)FRAMEWORK_IDENTIFICATION_FUNCTION.COUNT;
            if (p_Function >= l_Count)
            {
                Reply((byte)ROC_OBJECT_PROTOCOL_V1.NACK_FUNCTION_UNKNOWN);
                return null;
            }
            Reply((byte)ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_AVALIABLE);
            m_Stream.Flush();

            FRAMEWORK_MODE? l_Reboot = (p_Object == "UDFU") ? CallUDFU((UDFU_FUNCTION)p_Function) : CallIdentification((FRAMEWORK_IDENTIFICATION_FUNCTION)p_Function);
            Reply((byte)ROC_OBJECT_PROTOCOL_V1.ACK_FUNCTION_CALLED);
            return l_Reboot;
        }

        private FRAMEWORK_MODE? CallIdentification(FRAMEWORK_IDENTIFICATION_FUNCTION p_Function)
        {
            byte l_Info;
            switch (p_Function)
            {
                case FRAMEWORK_IDENTIFICATION_FUNCTION.GET_RUN_MODE:
                    Reply((byte)m_Mode);
                    return null;

                case FRAMEWORK_IDENTIFICATION_FUNCTION.START_BOOTLOADER:
                    Reply((byte)FRAMEWORK_IDENTIFICATION_RESULT.OK);
                    return FRAMEWORK_MODE.BOOTLOADER;

                case FRAMEWORK_IDENTIFICATION_FUNCTION.GET_INFORMATION:
                    l_Info = GetByte();
                    byte[] l_Value;
                    lock (m_Information)
                    {
                        m_Information.TryGetValue((FRAMEWORK_INFORMATION)l_Info, out l_Value);
                    }
                    Reply((byte)((l_Value != null) ? FRAMEWORK_IDENTIFICATION_RESULT.OK : FRAMEWORK_IDENTIFICATION_RESULT.ERR_INVALID_PARAMETER));
                    Reply(new CDynamicHeapBuffer(l_Value ?? new byte[0]));
                    return null;

                default:
                    l_Info = GetByte();
                    CDynamicHeapBuffer l_Data = GetBuffer();
                    bool l_Known = Enum.IsDefined(typeof(FRAMEWORK_INFORMATION), (int)l_Info);
                    if (l_Known)
                    {
                        lock (m_Information)
                        {
                            m_Information[(FRAMEWORK_INFORMATION)l_Info] = l_Data.GetBuffer();
                        }
                    }
                    Reply((byte)(l_Known ? FRAMEWORK_IDENTIFICATION_RESULT.OK : FRAMEWORK_IDENTIFICATION_RESULT.ERR_INVALID_PARAMETER));
                    return null;
            }
        }

        private FRAMEWORK_MODE? CallUDFU(UDFU_FUNCTION p_Function)
        {
            byte l_Storage;
            uint l_Address;
            int l_Size;
            UDFU_RESULT l_Result;
            switch (p_Function)
            {
                case UDFU_FUNCTION.REBOOT:
                    return StoredImageConfig() != null ? FRAMEWORK_MODE.APPLICATION : FRAMEWORK_MODE.BOOTLOADER;

                case UDFU_FUNCTION.START_IMAGE:
                    l_Storage = GetByte();
                    CUDFUImageConfig l_Config = StoredImageConfig();
                    if (l_Config == null || !l_Config.Images.Any(l_Image => l_Image.Bootable && l_Image.StorageID == l_Storage))
                    {
                        Reply((byte)UDFU_RESULT.ERR_IMAGE_NOT_FOUND);
                        return null;
                    }
                    Reply((byte)UDFU_RESULT.OK);
                    return FRAMEWORK_MODE.APPLICATION;

                case UDFU_FUNCTION.GET_CONFIGURATION:
                    m_Stream.Put(FORWARD);
                    PutConfiguration();
                    return null;

                case UDFU_FUNCTION.READ:
                    l_Storage = GetByte();
                    l_Address = GetUInt();
                    l_Size = GetInt();
                    l_Result = CheckRange(l_Storage, l_Address, l_Size, false);
                    Reply((byte)l_Result);
                    Reply(new CDynamicHeapBuffer(l_Result == UDFU_RESULT.OK ? ReadMemory(l_Address, l_Size) : new byte[0]));
                    return null;

                case UDFU_FUNCTION.WRITE:
                    l_Storage = GetByte();
                    l_Address = GetUInt();
                    l_Size = GetInt();
                    CDynamicHeapBuffer l_Data = GetBuffer();
                    l_Result = (l_Data.GetSize() != l_Size) ? UDFU_RESULT.ERR_INVALID_PARAM : CheckRange(l_Storage, l_Address, l_Size, true);
                    if (l_Result == UDFU_RESULT.OK)
                    {
                        lock (m_Flash)
                        {
                            Array.Copy(l_Data.GetBuffer(), 0, m_Flash, l_Address - FLASH_START, l_Size);
                        }
                    }
                    Reply((byte)l_Result);
                    return null;

                case UDFU_FUNCTION.FLUSH:
                    l_Storage = GetByte();
                    Reply((byte)((l_Storage == FLASH_ID) ? UDFU_RESULT.OK : UDFU_RESULT.ERR_INTERFACE_INVALID));
                    return null;

                default:
                    l_Storage = GetByte();
                    l_Address = GetUInt();
                    l_Size = GetInt();
                    uint l_CRC32 = GetUInt();
                    bool l_Match = false;
                    if (CheckRange(l_Storage, l_Address, l_Size, false) == UDFU_RESULT.OK)
                    {
                        CCRC32 l_Crc = new CCRC32();
                        l_Crc.Create();
                        l_Crc.AppendBlock(ReadMemory(l_Address, l_Size), l_Size);
                        l_Match = (l_Crc.GetCRC() == l_CRC32);
                    }
                    m_Stream.Put(FORWARD);
                    m_Stream.Put(l_Match);
                    return null;
            }
        }

        private UDFU_RESULT CheckRange(byte p_Storage, uint p_Address, int p_Size, bool p_Write)
        {
            if (p_Storage != FLASH_ID)
            {
                return UDFU_RESULT.ERR_INTERFACE_INVALID;
            }
            if (p_Size < 0 || p_Address < FLASH_START || (long)p_Address + p_Size > (long)FLASH_START + FLASH_SIZE)
            {
                return UDFU_RESULT.ERR_STORAGE_ADDRESS_INVALID;
            }
            if (p_Write && p_Address < BOOTLOADER_START + BOOTLOADER_SIZE && p_Address + (uint)p_Size > BOOTLOADER_START)
            {
                return UDFU_RESULT.ERR_INTERFACE_READ_ONLY;
            }
            return UDFU_RESULT.OK;
        }

        /// <summary>
        /// The image configuration in flash, or null when it is not valid or holds no bootable
        /// image. A valid one also sets the firmware version.
        /// </summary>
        private CUDFUImageConfig StoredImageConfig()
        {
            CUDFUImageConfig l_Config = new CUDFUImageConfig();
            if (l_Config.Create(ReadMemory(IMAGE_CONFIG_START, IMAGE_CONFIG_SIZE)) != UDFU_IMAGE_RESULT.OK
                || !l_Config.Images.Any(l_Image => l_Image.Bootable))
            {
                return null;
            }
            SetFirmwareVersion(l_Config.Version);
            return l_Config;
        }

        private void SetFirmwareVersion(CVersionNumber p_Version)
        {
            byte[] l_Version;
            CStructConverter.Serialize(p_Version.StructVersionNumber, out l_Version);
            lock (m_Information)
            {
                m_Information[FRAMEWORK_INFORMATION.FIRMWARE_VERSION] = l_Version;
            }
        }

        /// <summary>
        /// Writes the layout in the order that CUDFUBootloaderConfig.Serialize reads it.
        /// </summary>
        private void PutConfiguration()
        {
            m_Stream.Put((byte)1);
            m_Stream.Put((byte)1);
            m_Stream.Put(FLASH_SIZE);
            m_Stream.Put(FLASH_START);
            m_Stream.Put(FLASH_ID);
            m_Stream.Put(true);
            m_Stream.Put(new CDynamicHeapBuffer(Encoding.ASCII.GetBytes("FLASH")));
            m_Stream.Put((byte)2);
            PutAccess(UDFU_STORAGE_ACCESS.READ_ONLY, BOOTLOADER_START, BOOTLOADER_SIZE);
            PutAccess(UDFU_STORAGE_ACCESS.IMAGE_CONFIG, IMAGE_CONFIG_START, IMAGE_CONFIG_SIZE);
        }

        private void PutAccess(UDFU_STORAGE_ACCESS p_Mode, uint p_Start, int p_Size)
        {
            m_Stream.Put(FLASH_ID);
            m_Stream.Put((byte)p_Mode);
            m_Stream.Put(p_Size);
            m_Stream.Put(p_Start);
        }

        private void Reply(byte p_Value)
        {
            m_Stream.Put(FORWARD);
            m_Stream.Put(p_Value);
        }

        private void Reply(ISerializable p_Value)
        {
            m_Stream.Put(FORWARD);
            m_Stream.Put(p_Value);
        }

        /// <summary>
        /// Each argument arrives as a forward byte followed by the value.
        /// </summary>
        private void GetForward()
        {
            byte l_Forward;
            m_Stream.Get(out l_Forward);
            if (l_Forward != FORWARD)
            {
                throw new CROCProtocolException(ROC_PROTOCOL_EXCEPTION_ERROR.CONNECTION_OUT_OF_SYNC);
            }
        }

        private byte GetByte()
        {
            GetForward();
            byte l_Value;
            m_Stream.Get(out l_Value);
            return l_Value;
        }

        private uint GetUInt()
        {
            GetForward();
            uint l_Value;
            m_Stream.Get(out l_Value);
            return l_Value;
        }

        private int GetInt()
        {
            return (int)GetUInt();
        }

        private CDynamicHeapBuffer GetBuffer()
        {
            GetForward();
            CDynamicHeapBuffer l_Value = new CDynamicHeapBuffer();
            m_Stream.Get(l_Value);
            return l_Value;
        }
    }
}
