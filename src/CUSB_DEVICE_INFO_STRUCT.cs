/*
 * Bundles a HID device, its device interface and a state, and records the local time of every
 * state change.
 */
using System;
using Hid;
using Hid.Win32;

namespace VELRORA.DEVICE_FRAMEWORK
{
    class CUSB_DEVICE_INFO_STRUCT
    {
        private USB_DEVICE_INFO_STATE m_State;
        public USB_DEVICE_INFO_STATE State
        {
            get { return m_State; }
            // Every assignment updates the timestamp, including the one in the constructor, so a
            // new record starts with its creation time.
            set { m_State = value; m_DateTimeLastStateChange = DateTime.Now;  }
        }

        private DateTime m_DateTimeLastStateChange = DateTime.Now;
        public DateTime DateTimeLastStateChange
        {
            get { return m_DateTimeLastStateChange; }
            set { m_DateTimeLastStateChange = value; }
        }

        private CUSBHIDDevice m_Device;
        public CUSBHIDDevice Device
        {
            get { return m_Device; }
            set { m_Device = value; }
        }

        private CDeviceInterface m_DeviceInterface;
        public CDeviceInterface DeviceInterface
        {
            get { return m_DeviceInterface; }
            set { m_DeviceInterface = value; }
        }

        public CUSB_DEVICE_INFO_STRUCT(USB_DEVICE_INFO_STATE p_State, CUSBHIDDevice p_Device, IDeviceInterface p_DeviceInterface)
        {
            State = p_State;
            Device = p_Device;
            // The as cast gives null, not an exception, when the interface is not a
            // CDeviceInterface.
            DeviceInterface = p_DeviceInterface as CDeviceInterface;
        }
    }
}
