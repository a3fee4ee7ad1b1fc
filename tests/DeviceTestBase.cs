/*
 * Shared base for the device tests. Plug creates and plugs CFrameworkDeviceStub objects, and the
 * WaitFor helpers poll the recorded events until a match shows up or a timeout fails the test.
 * Dispose stops the interface manager and then unplugs every device Plug made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Stubs;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Finds device stand-ins the way a program does: a CUSBInterfaceManagerEx for the stand-ins'
/// USB IDs, added to a CDeviceManager. Records the add and remove events.
/// </summary>
public abstract class DeviceTestBase : IDisposable
{
    protected const ushort VENDOR_ID = 0x1234;
    protected const ushort PRODUCT_ID = 0x0010;

    protected CUSBInterfaceManagerEx m_InterfaceManager = new CUSBInterfaceManagerEx();
    protected CDeviceManager m_DeviceManager = new CDeviceManager();
    /// <summary>
    /// These lists are filled from the event handlers and read by WaitForAdded and WaitForRemoved.
    /// Both sides lock the list itself.
    /// </summary>
    protected List<IFrameworkDevice> m_Added = new List<IFrameworkDevice>();
    protected List<IFrameworkDevice> m_Removed = new List<IFrameworkDevice>();
    private List<CFrameworkDeviceStub> m_Stubs = new List<CFrameworkDeviceStub>();

    protected DeviceTestBase()
    {
        m_DeviceManager.Create();
        // The handlers are attached before m_InterfaceManager.Create, so devices reported after
        // creation are recorded.
        m_DeviceManager.DeviceAddEvent += p_Device => { lock (m_Added) { m_Added.Add(p_Device); } };
        m_DeviceManager.DeviceRemoveEvent += p_Device => { lock (m_Removed) { m_Removed.Add(p_Device); } };
        // Only this vendor and product pair is inserted, so a device plugged with another product
        // ID is not picked up.
        m_InterfaceManager.InsertUsbId(VENDOR_ID, PRODUCT_ID);
        m_DeviceManager.AddInterfaceManager(m_InterfaceManager);
        m_InterfaceManager.Create();
    }

    protected CFrameworkDeviceStub Plug(string p_UniqueID, string p_Serial, FRAMEWORK_MODE p_Mode, ushort p_ProductID = PRODUCT_ID)
    {
        CFrameworkDeviceStub l_Stub = new CFrameworkDeviceStub(VENDOR_ID, p_ProductID, p_UniqueID, "Sensors/Pressure", p_Serial, "1.2.3.4", p_Mode);
        m_Stubs.Add(l_Stub);
        l_Stub.Plug();
        return l_Stub;
    }

    internal static T WaitFor<T>(Func<T> p_Find, int p_TimeoutMs = 15000) where T : class
    {
        Stopwatch l_Watch = Stopwatch.StartNew();
        T l_Found;
        // The timeout is checked only after a null result, so a value found on the last poll is
        // still returned. Otherwise Assert.True fails the test once p_TimeoutMs have passed, with
        // 50 ms sleeps between polls.
        while ((l_Found = p_Find()) == null)
        {
            Assert.True(l_Watch.ElapsedMilliseconds < p_TimeoutMs, "timed out waiting");
            Thread.Sleep(50);
        }
        return l_Found;
    }

    protected IFrameworkDevice WaitForAdded(string p_UniqueID, FRAMEWORK_MODE p_Mode, int p_TimeoutMs = 15000)
    {
        // LastOrDefault takes the newest matching add event, since one unique ID can be added
        // again in another mode.
        return WaitFor(() => { lock (m_Added) { return m_Added.LastOrDefault(d => d.UniqueID == p_UniqueID && d.OperatingMode == p_Mode); } }, p_TimeoutMs);
    }

    protected IFrameworkDevice WaitForRemoved(IFrameworkDevice p_Device, int p_TimeoutMs = 15000)
    {
        // The match is by reference, so only the exact device object passed in counts.
        return WaitFor(() => { lock (m_Removed) { return m_Removed.LastOrDefault(d => ReferenceEquals(d, p_Device)); } }, p_TimeoutMs);
    }

    public virtual void Dispose()
    {
        m_InterfaceManager.Stop();
        foreach (CFrameworkDeviceStub l_Stub in m_Stubs)
        {
            l_Stub.Unplug();
        }
    }
}
