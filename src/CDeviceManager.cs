using System;
using System.Collections.Generic;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Interface implementation to maintain the device lifecycle.
    /// </summary>
    public class CDeviceManager : IDeviceManager
    {
        /// <summary>
        /// List of all registered interface managers.
        /// </summary>
        private List<IInterfaceManager> m_InterfaceManagers = new List<IInterfaceManager>();

        /// <summary>
        /// Devices which have been loaded by the DeviceManager instance.
        /// </summary>
        private volatile List<CFrameworkDevice> m_Devices = new List<CFrameworkDevice>();

        /// <summary>
        /// Synchronization object to prevent unsynchronized multithreaded access.
        /// </summary>
        private object m_SyncRoot = new object();

        /// <summary>
        /// Internally used enumeration type to mark the add event.
        /// </summary>
        private enum ADD_EVENT
        {
            /// <summary>
            /// No add event occured.
            /// </summary>
            NONE,
            /// <summary>
            /// Add event occured.
            /// </summary>
            ADD
        }

        /// <summary>
        /// Occurs when a device gets added.
        /// </summary>
        public event DeviceEventHandler DeviceAddEvent;

        /// <summary>
        /// Occurs when a device gets removed.
        /// </summary>
        public event DeviceEventHandler DeviceRemoveEvent;

        /// <summary>
        /// Creates an instance of the DeviceManager class.
        /// </summary>
        /// <returns>Result value with an information about the creation process.</returns>
        public DEVICE_MANAGER_RESULT Create()
        {
            // The lock is taken and released with nothing inside it, so this call only waits for
            // any operation holding the lock to finish.
            lock (m_SyncRoot)
            {
            }
            return DEVICE_MANAGER_RESULT.OK;
        }

        /// <summary>
        /// Adds a IInterfaceManager to the the device manager.
        /// </summary>
        /// <param name="p_InterfaceManager">The new IInterfaceManager.</param>
        /// <returns>Result value with an information about the process.</returns>
        public virtual DEVICE_MANAGER_RESULT AddInterfaceManager(IInterfaceManager p_InterfaceManager)
        {
            lock (m_SyncRoot)
            {
                m_InterfaceManagers.Add(p_InterfaceManager);
                // Both subscriptions happen under the lock, so an interface event raised on
                // another thread waits in InterfaceAdd or InterfaceRemove until this manager is
                // fully registered.
                p_InterfaceManager.InterfaceAddEvent += InterfaceAdd;
                p_InterfaceManager.InterfaceRemoveEvent += InterfaceRemove;
            }
            return DEVICE_MANAGER_RESULT.OK;
        }

        /// <summary>
        /// Refresh all devices associated with the managed IInterfaceManager.
        /// </summary>
        /// <returns>Result value with an information about the process.</returns>
        public virtual DEVICE_MANAGER_RESULT RefreshDevices()
        {
            lock (m_SyncRoot)
            {
                // Monitor locks are reentrant, so add or remove callbacks raised on this thread
                // during a refresh can take the lock again instead of deadlocking.
                foreach (IInterfaceManager l_InterfaceManager in m_InterfaceManagers)
                {
                    l_InterfaceManager.RefreshDevices();
                }
            }
            return DEVICE_MANAGER_RESULT.OK;
        }

        /// <summary>
        /// A list of pointers to all loaded devices.
        /// </summary>
        /// <value>A list of pointers to all loaded devices.</value>
        public virtual List<IFrameworkDevice> Devices
        {
            get
            {
                // Callers get a copy built under the lock, so they can enumerate it while other
                // threads add or remove devices.
                List<IFrameworkDevice> l_List = new List<IFrameworkDevice>();
                lock (m_SyncRoot)
                {
                    foreach (CFrameworkDevice l_Device in m_Devices)
                    {
                        l_List.Add(l_Device);
                    }
                }
                return l_List;
            }
        }

        /// <summary>
        /// Get the device with the given p_UniqueId.
        /// </summary>
        /// <param name="p_UniqueId">The UniqueId.</param>
        /// <param name="p_FrameworkDevice">Pointer to the IFrameworkDevice.</param>
        /// <returns>Result value with an information about the process.</returns>
        public virtual DEVICE_MANAGER_RESULT GetDevice(string p_UniqueId, out IFrameworkDevice p_FrameworkDevice)
        {
            lock (m_SyncRoot)
            {
                // On a miss the out value stays null and ERR_GENERAL is returned. The string
                // comparison is ordinal and case sensitive.
                p_FrameworkDevice = null;
                foreach (IFrameworkDevice l_FrameworkDevice in m_Devices)
                {
                    if (l_FrameworkDevice.UniqueID.Equals(p_UniqueId))
                    {
                        p_FrameworkDevice = l_FrameworkDevice;
                        return DEVICE_MANAGER_RESULT.OK;
                    }
                }
            }
            return DEVICE_MANAGER_RESULT.ERR_GENERAL;
        }

        /// <summary>
        /// Ejects the given .p_Device.
        /// </summary>
        /// <param name="p_Device">The IFrameworkDevice which should be ejected.</param>
        /// <returns>Result value with an information about the process.</returns>
        public virtual DEVICE_MANAGER_RESULT Eject(CFrameworkDevice p_Device)
        {
            lock (m_SyncRoot)
            {
                // The device leaves the list before the interface managers eject it. A remove
                // event raised for the same interface then finds nothing in InterfaceRemove, and
                // OnRemove is raised only once, below.
                m_Devices.Remove(p_Device);
                foreach (IInterfaceManager l_InterfaceManager in m_InterfaceManagers)
                {
                    l_InterfaceManager.Eject(p_Device.Interface);
                }
            }
            if(p_Device != null)
            {
                // Handlers run after the lock is released, so a handler that waits on another
                // thread using this manager does not deadlock.
                OnRemove(p_Device);
            }
            return DEVICE_MANAGER_RESULT.OK;
        }

        /// <summary>
        /// Raise the DeviceAddEvent event.
        /// </summary>
        /// <param name="p_Device">The device which raised the event.</param>
        protected virtual void OnAdd(IFrameworkDevice p_Device)
        {
            if (DeviceAddEvent != null)
            {
                DeviceAddEvent(p_Device);
            }
        }

        /// <summary>
        /// Raise the DeviceRemoveEvent event.
        /// </summary>
        /// <param name="p_Device">The device which raised the event.</param>
        protected virtual void OnRemove(IFrameworkDevice p_Device)
        {
            if (DeviceRemoveEvent != null)
            {
                DeviceRemoveEvent(p_Device);
            }
        }

        /// <summary>
        /// Callback method for the InterfaceManager intferface add.
        /// </summary>
        /// <param name="p_Sender">IInterfaceManager which raised the event.</param>
        /// <param name="p_Interface">Pointer to the IDeviceInterface.</param>
        private void InterfaceAdd(IInterfaceManager p_Sender, IDeviceInterface p_Interface)
        {
            // The flag records success inside the lock, so the add event can be raised from the
            // finally block once the lock is released.
            ADD_EVENT l_AddEvent = ADD_EVENT.NONE;
            CFrameworkDevice l_FrameworkDevice = null;

            try
            {
                lock(m_SyncRoot)
                {
                    CFrameworkDevice l_Device = new CFrameworkDevice();
                    // A device whose Create or Enumerate fails is dropped silently. The early
                    // return still runs the finally block.
                    if (l_Device.Create(this, p_Interface) != FRAMEWORK_DEVICE_RESULT.OK)
                    {
                        return;
                    }
                    if (l_Device.Enumerate() != FRAMEWORK_DEVICE_RESULT.OK)
                    {
                        return;
                    }
                    m_Devices.Add(l_Device);
                    l_AddEvent = ADD_EVENT.ADD;
                    l_FrameworkDevice = l_Device;
                }
            }
            finally
            {
                // The hardware handle is closed on every path, including failure and exceptions.
                // It is closed before OnAdd, so handlers see it closed.
                p_Interface.HardwareHandle.Close();
                if (l_AddEvent == ADD_EVENT.ADD)
                {
                    OnAdd(l_FrameworkDevice);
                }
            }
        }

        /// <summary>
        /// Callback method for the InterfaceManager intferface remove.
        /// </summary>
        /// <param name="p_Sender">IInterfaceManager which raised the event.</param>
        /// <param name="p_Interface">Pointer to the IDeviceInterface.</param>
        private void InterfaceRemove(IInterfaceManager p_Sender, IDeviceInterface p_Interface)
        {
            CFrameworkDevice l_Device = null;
            lock (m_SyncRoot)
            {
                foreach (CFrameworkDevice l_FrameworkDevice in m_Devices)
                {
                    // Interface types cannot overload ==, so this is a reference comparison. Only
                    // the first matching device is removed.
                    if (l_FrameworkDevice.Interface == p_Interface)
                    {
                        l_Device = l_FrameworkDevice;
                        // Removing inside the foreach works only because the loop breaks at once.
                        // Continuing the enumeration would throw InvalidOperationException.
                        m_Devices.Remove(l_FrameworkDevice);
                        break;
                    }
                }
            }
            if (l_Device != null)
            {
                OnRemove(l_Device);
            }
        }
    }
}
