// Stand-in for the outside Win32 HID library's device list (Usb.Win32.Win32Hid). No USB hardware
// is here: Plug and Unplug simulate HID devices in process, each as a report pipe with a host end
// (the listed path) and a device end (the path that Plug returns).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Usb.Win32
{
    public static class Win32Hid
    {
        private const string DEVICE_END = "#device-end";

        private static Dictionary<string, CHidInstance> m_Instances = new Dictionary<string, CHidInstance>();

        /// <summary>
        /// Host paths of the devices plugged in now.
        /// </summary>
        public static string[] DevicePaths
        {
            get
            {
                lock (m_Instances)
                {
                    return m_Instances.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Plugs in a new instance of the device and returns the path of its device end.
        /// </summary>
        public static string Plug(string p_Path, ushort p_VendorID, ushort p_ProductID)
        {
            lock (m_Instances)
            {
                Unplug(p_Path);
                m_Instances.Add(p_Path, new CHidInstance(p_VendorID, p_ProductID));
            }
            return p_Path + DEVICE_END;
        }

        /// <summary>
        /// Removes the device; every endpoint of that instance fails from then on.
        /// </summary>
        public static void Unplug(string p_Path)
        {
            lock (m_Instances)
            {
                CHidInstance l_Instance;
                if (m_Instances.TryGetValue(p_Path, out l_Instance))
                {
                    m_Instances.Remove(p_Path);
                    l_Instance.Remove();
                }
            }
        }

        internal static CHidInstance GetInstance(string p_DevicePath, out int p_End)
        {
            p_End = p_DevicePath.EndsWith(DEVICE_END) ? CHidInstance.DEVICE : CHidInstance.HOST;
            string l_Path = p_End == CHidInstance.DEVICE ? p_DevicePath.Substring(0, p_DevicePath.Length - DEVICE_END.Length) : p_DevicePath;
            lock (m_Instances)
            {
                CHidInstance l_Instance;
                if (!m_Instances.TryGetValue(l_Path, out l_Instance))
                {
                    throw new IOException("HID device not plugged in: " + p_DevicePath);
                }
                return l_Instance;
            }
        }
    }

    /// <summary>
    /// One plugged device: a queue of reports for each end. As with HID handles, an end is opened
    /// exclusively and only receives the reports sent while it is open.
    /// </summary>
    internal class CHidInstance
    {
        internal const int HOST = 0;
        internal const int DEVICE = 1;

        private Queue<byte[]>[] m_Reports = { new Queue<byte[]>(), new Queue<byte[]>() };
        private bool[] m_Open = new bool[2];
        private int[] m_OpenCount = new int[2];
        private bool m_Removed;

        internal ushort VendorID { get; private set; }
        internal ushort ProductID { get; private set; }

        internal CHidInstance(ushort p_VendorID, ushort p_ProductID)
        {
            VendorID = p_VendorID;
            ProductID = p_ProductID;
        }

        /// <summary>
        /// Returns a number that identifies this opening of the end.
        /// </summary>
        internal int Open(int p_End)
        {
            lock (this)
            {
                if (m_Removed || m_Open[p_End])
                {
                    throw new IOException(m_Removed ? "HID device removed" : "HID device already open");
                }
                m_Open[p_End] = true;
                m_Reports[p_End].Clear();
                return ++m_OpenCount[p_End];
            }
        }

        internal void Close(int p_End, int p_Opening)
        {
            lock (this)
            {
                if (m_OpenCount[p_End] == p_Opening)
                {
                    m_Open[p_End] = false;
                    Monitor.PulseAll(this);
                }
            }
        }

        internal void Remove()
        {
            lock (this)
            {
                m_Removed = true;
                Monitor.PulseAll(this);
            }
        }

        internal void Write(int p_End, int p_Opening, byte[] p_Report)
        {
            lock (this)
            {
                CheckOpen(p_End, p_Opening);
                if (m_Open[1 - p_End])
                {
                    m_Reports[1 - p_End].Enqueue(p_Report);
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// Waits for the next report to this end.
        /// </summary>
        internal byte[] Read(int p_End, int p_Opening)
        {
            lock (this)
            {
                for (;;)
                {
                    CheckOpen(p_End, p_Opening);
                    if (m_Reports[p_End].Count > 0)
                    {
                        return m_Reports[p_End].Dequeue();
                    }
                    Monitor.Wait(this);
                }
            }
        }

        private void CheckOpen(int p_End, int p_Opening)
        {
            if (m_Removed)
            {
                throw new IOException("HID device removed");
            }
            if (!m_Open[p_End] || m_OpenCount[p_End] != p_Opening)
            {
                throw new IOException("HID device closed");
            }
        }
    }
}
