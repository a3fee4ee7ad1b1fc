/*
 * Discovers USB HID devices whose vendor and product IDs have been registered, connects each one
 * on its own thread and reports it through InterfaceAddEvent and InterfaceRemoveEvent. A
 * monitoring thread polls the Win32 device paths every 500 ms, filters them by registered ID,
 * probes each new path and starts a connect thread for it. A status thread starts a short probe
 * thread per tracked device every 1500 ms, and a failed probe removes the device. A watchdog
 * thread aborts connect threads that run past their limit. State shared by these threads is
 * guarded by m_SyncRoot, except the connect-thread list, which is locked on itself.
 */
using System;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Hid;
using Hid.Win32;
using Usb.Win32;

namespace VELRORA.DEVICE_FRAMEWORK
{

/// <summary>
/// Create must be called to start the threads, and InsertUsbId is needed before any device can pass
/// the ID filter.
/// </summary>
public class CUSBInterfaceManagerEx : IInterfaceManager
{
	public event InterfaceAddEventHandler InterfaceAddEvent;
	public event InterfaceRemoveEventHandler InterfaceRemoveEvent;

	/// <summary>
	/// Time budget in milliseconds for one connect thread: it bounds the retry loop in
	/// USBConnectDeviceThread and is the MaxRuntime the watchdog checks against.
	/// </summary>
	protected const int m_USB_CONNECT_DEVICE_THREAD_RUNTIME = 7500;
	/// <summary>
	/// Time budget in milliseconds for one status probe thread before the device is treated as
	/// gone.
	/// </summary>
	protected const int m_USB_STATUS_DEVICE_THREAD_RUNTIME = 400;
	
	/// <summary>
	/// Guards the ID list and both device dictionaries; the remove event is also raised while it is
	/// held.
	/// </summary>
	private object m_SyncRoot = new object();

	private List<CUSBID> m_USBIds = new List<CUSBID>();
	private Thread m_MonitoringThread;	
	private Thread m_StatusThread;
	
	volatile bool m_RunningFlag = true;
	
	/// <summary>
	/// Tracked devices keyed by device path, from first detection through the connect phase and
	/// while connected.
	/// </summary>
	volatile Dictionary<string, CUSB_DEVICE_INFO_STRUCT> m_USBDeviceInfoStructs = new Dictionary<string, CUSB_DEVICE_INFO_STRUCT>();
	/// <summary>
	/// Removed devices keyed by path, kept so IsEarlyEjectedDevice can hold off re-detection of the
	/// same path for 2000 ms.
	/// </summary>
	volatile Dictionary<string, CUSB_DEVICE_INFO_STRUCT> m_DiscardedUSBDeviceInfoStructs = new Dictionary<string, CUSB_DEVICE_INFO_STRUCT>();
			
	private Thread m_USBConnectDeviceWatchdogThread;
	/// <summary>
	/// Connect threads the watchdog supervises; this list is locked on itself rather than on
	/// m_SyncRoot.
	/// </summary>
	volatile List<CUSBConnectDeviceThreadInfo> m_ListUsbConnectDeviceInfo = new List<CUSBConnectDeviceThreadInfo>();
	
	public INTERFACE_MANAGER_RESULT Create()
	{
		return Create(true);
	}
	
	/// <summary>
	/// Starts the watchdog and monitoring threads every time; the status thread is created either
	/// way but only started when p_RunStatusThread is true. Always returns OK.
	/// </summary>
	public INTERFACE_MANAGER_RESULT Create(bool p_RunStatusThread)
	{
		m_USBConnectDeviceWatchdogThread = new Thread(new ThreadStart(USBConnectDeviceWatchdogThread));
        m_USBConnectDeviceWatchdogThread.IsBackground = true;
		m_USBConnectDeviceWatchdogThread.Priority = ThreadPriority.AboveNormal; 
		m_USBConnectDeviceWatchdogThread.Name = "USB Connect Device Watchdog Thread";
		m_USBConnectDeviceWatchdogThread.Start();
		
		m_MonitoringThread = new Thread(new ThreadStart(USBMonitoringThread));
        m_MonitoringThread.IsBackground = true;
		m_MonitoringThread.Priority = ThreadPriority.AboveNormal; 
		m_MonitoringThread.Name = "USBMonitoringThread";
		m_MonitoringThread.Start();
		
		m_StatusThread = new Thread(new ThreadStart(USBStatusThread));
        m_StatusThread.IsBackground = true;
		m_StatusThread.Priority = ThreadPriority.AboveNormal; 
		m_StatusThread.Name = "USBStatusThread";
		
		if(p_RunStatusThread)
			m_StatusThread.Start();
		
		return INTERFACE_MANAGER_RESULT.OK;
	}
	
	/// <summary>
	/// Duplicates, as judged by CUSBID equality, are ignored, so repeated calls with the same IDs
	/// leave one entry.
	/// </summary>
	public INTERFACE_MANAGER_RESULT InsertUsbId(UInt16 p_VendorID, UInt16 p_ProductID)
	{
		lock(m_SyncRoot)
		{
			CUSBID usbId = new CUSBID(p_VendorID, p_ProductID);
			if(!m_USBIds.Contains(usbId))
			{
				m_USBIds.Add(usbId);
			}
		}
		
		return INTERFACE_MANAGER_RESULT.OK;
	}
	
	/// <summary>
	/// Shuts down in order: monitoring thread, status thread, then the watchdog, then closes and
	/// disposes every device in both dictionaries.
	/// </summary>
	public void Stop()
	{
		try
		{
			m_RunningFlag = false;
			
			if(m_MonitoringThread != null)
			if(!m_MonitoringThread.Join(2000))
			{
				m_MonitoringThread.Abort();
			}
			
			if(m_StatusThread != null && m_StatusThread.IsAlive)
			m_StatusThread.Join(2000);
			
			Thread.Sleep(50);
			
			// This thread will be terminated as last thread due some relocks to USB device disconnection
			// otherwise this will block the main thread from closing the application
			if(m_USBConnectDeviceWatchdogThread != null)
			if(!m_USBConnectDeviceWatchdogThread.Join(2000))
			{
				// The watchdog loop never checks m_RunningFlag, so Join times out after 2000 ms
				// and Abort is what ends it, via its ThreadAbortException catch.
				m_USBConnectDeviceWatchdogThread.Abort();
			}
			
			// Runs under m_SyncRoot, so no status thread removes a device meanwhile; any errors
			// here, as everywhere in Stop, are swallowed.
			lock(m_SyncRoot)
			{
				foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfoStruct in m_USBDeviceInfoStructs.Values)
				{				
					if(usbDeviceInfoStruct.Device != null)
					{
						usbDeviceInfoStruct.Device.Close();
						usbDeviceInfoStruct.Device.Dispose();
					}
				}
				
				foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfoStruct in m_DiscardedUSBDeviceInfoStructs.Values)
				{				
					if(usbDeviceInfoStruct.Device != null)
					{
						usbDeviceInfoStruct.Device.Close();
						usbDeviceInfoStruct.Device.Dispose();
					}
				}
				
				m_USBDeviceInfoStructs.Clear();
				m_DiscardedUSBDeviceInfoStructs.Clear();
			}
		}
		catch
		{
		}
	}
	
	/// <summary>
	/// Returns true while a removed path is younger than 2000 ms, so the monitoring thread skips
	/// it; once older, the entry is dropped and the path may be detected again.
	/// </summary>
	bool IsEarlyEjectedDevice(String p_DevicePath)
	{
		lock(m_SyncRoot)
		{
			if(m_DiscardedUSBDeviceInfoStructs.ContainsKey(p_DevicePath))
			{
				// Example: removed at t, polled at t+500 ms gives 500 < 2000 and true; polled at
				// t+2100 ms removes the entry and returns false.
				if((DateTime.Now - m_DiscardedUSBDeviceInfoStructs[p_DevicePath].DateTimeLastStateChange).TotalMilliseconds >= 2000)
				{
					m_DiscardedUSBDeviceInfoStructs.Remove(p_DevicePath);
					return false;
				}
				else
					return true;
			}
			else
				return false;
		}
	}
	
	CUSB_DEVICE_INFO_STRUCT GetUSBDeviceInfo(String p_DevicePath)
	{
		lock(m_SyncRoot)
		{
			if(m_USBDeviceInfoStructs.ContainsKey(p_DevicePath))
				return m_USBDeviceInfoStructs[p_DevicePath];
				
			return null;
		}
	}
	
	/// <summary>
	/// Matches by reference on the interface and returns the first hit, or null when no tracked
	/// device holds it.
	/// </summary>
	CUSB_DEVICE_INFO_STRUCT GetUSBDeviceInfo(IDeviceInterface p_DeviceInterface)
	{
		lock(m_SyncRoot)
		{
			foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfo in m_USBDeviceInfoStructs.Values)
			{
				if(usbDeviceInfo.DeviceInterface == p_DeviceInterface)
				{
					return usbDeviceInfo;
				}
			}
				
			return null;
		}
	}
	
	void AddUSBDeviceInfo(CUSB_DEVICE_INFO_STRUCT p_USBDeviceInfo)
	{
		lock(m_SyncRoot)
		{
			// Dictionary.Add throws on a duplicate path; in the monitoring thread that exception
			// is caught and the new device object is disposed.
			m_USBDeviceInfoStructs.Add(p_USBDeviceInfo.Device.DevicePath, p_USBDeviceInfo);
			CDebug.Out("AddUSBDeviceInfo: " + p_USBDeviceInfo.Device.DevicePath);
		}
	}
	
	/// <summary>
	/// Moves the entry from the tracked to the discarded dictionary, marks it REMOVED, closes and
	/// disposes the device and raises InterfaceRemoveEvent; a path not tracked does nothing.
	/// </summary>
	void RemoveUSBDeviceInfo(String p_DevicePath)
	{
		lock(m_SyncRoot)
		{
			if(p_DevicePath == null)
				return;
				
			if(m_USBDeviceInfoStructs.ContainsKey(p_DevicePath))
			{
				CUSB_DEVICE_INFO_STRUCT usbDeviceInfo = m_USBDeviceInfoStructs[p_DevicePath];
				
				m_USBDeviceInfoStructs.Remove(p_DevicePath);
				
				if(!m_DiscardedUSBDeviceInfoStructs.ContainsKey(p_DevicePath))
					m_DiscardedUSBDeviceInfoStructs.Add(p_DevicePath, usbDeviceInfo);
				else
					// Device has already been added earlier, update last connect/disconnect date time for detection of early eject
					m_DiscardedUSBDeviceInfoStructs[p_DevicePath] = usbDeviceInfo;
				
				// State is set on the same object now held in the discarded dictionary, so both
				// views agree.
				usbDeviceInfo.State = USB_DEVICE_INFO_STATE.REMOVED;
				
				if(usbDeviceInfo.Device != null)
				{
					usbDeviceInfo.Device.Close();
					usbDeviceInfo.Device.Dispose();
				}
				
				// Handlers run while m_SyncRoot is held by this thread.
				if(InterfaceRemoveEvent != null)
					InterfaceRemoveEvent(this, usbDeviceInfo.DeviceInterface);
				
				CDebug.Out("RemoveUSBDeviceInfo: " + usbDeviceInfo.Device.DevicePath);
			}
		}
	}
	
	bool IsCompatibleUSBId(CUSBID p_USBId)
	{
		lock(m_SyncRoot)
		{
			return m_USBIds.Contains(p_USBId);
		}
	}
	
	bool IsCompatibleUSBDevice(CUSBHIDDevice p_USBDevice)
	{
		return IsCompatibleUSBId(new CUSBID(p_USBDevice.VendorID, p_USBDevice.ProductID));
	}
	
	/// <summary>
	/// Errors from the list are swallowed so a connect thread can always register.
	/// </summary>
	void AddUsbConnectDeviceThreadInfo(CUSBConnectDeviceThreadInfo p_ThreadInfo)
	{
		lock(m_ListUsbConnectDeviceInfo)
		{
			try
			{
				m_ListUsbConnectDeviceInfo.Add(p_ThreadInfo);
			}
			catch
			{
			}
		}
	}
	
	
	void RemoveUsbConnectDeviceThreadInfo(CUSBConnectDeviceThreadInfo p_ThreadInfo)
	{
		lock(m_ListUsbConnectDeviceInfo)
		{
			try
			{
				m_ListUsbConnectDeviceInfo.Remove(p_ThreadInfo);
			}
			catch
			{
			}
		}
	}
	
	/// <summary>
	/// Returns a copy so the watchdog can iterate while connect threads add and remove themselves.
	/// </summary>
	CUSBConnectDeviceThreadInfo[] GetUsbConnectDeviceThreadInfo()
	{
		lock(m_ListUsbConnectDeviceInfo)
		{
			return m_ListUsbConnectDeviceInfo.ToArray();
		}
	}
	
	/// <summary>
	/// Filters registered device paths to filter uncompatbile device paths, which were registered on Win32 detection level but not on Usb.dll level
	/// If not filtered these devices would be registered but never be detected for the CUSBHIDDevice::Compatible function afterwards.
	/// </summary>
	/// <param name='p_DevicePaths'>
	/// USB device paths which were registered on Win32 detection level.
	/// </param>
	List<String> FilterDevicePaths(List<String> p_DevicePaths)
	{
		// Keeps only paths whose second and third identifier-like tokens are vid_ and pid_ with
		// hex values of a registered ID.
		List<String> newDevicePaths = new List<String>();
		
		foreach(String devicePath in p_DevicePaths)
		{
			// Each group is a letter followed by letters, digits or underscores; with the lazy
			// gaps, group 1 and group 2 are the second and third such tokens in the path.
			String pattern = ".*?(?:[a-z][a-z0-9_]*).*?((?:[a-z][a-z0-9_]*)).*?((?:[a-z][a-z0-9_]*))";
			Regex reg=new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline );
			
			Match m = reg.Match(devicePath.ToLowerInvariant());
			if(m.Success)
			{
				// Example: "\\?\hid#vid_1234&pid_abcd#..." gives tokens hid, vid_1234, pid_abcd,
				// so v is "1234" and p is "abcd", parsed as 0x1234 and 0xABCD.
				String v = m.Groups[1].ToString();
				if(v.StartsWith("vid_"))
				{
					v = v.Replace("vid_", "");
					String p = m.Groups[2].ToString();
					if(p.StartsWith("pid_"))
					{
						p = p.Replace("pid_", "");
						
						// Non-hex text or a value above 0xFFFF drops only this path.
						UInt16 vendorId, productId;
						if(UInt16.TryParse(v, System.Globalization.NumberStyles.HexNumber, null, out vendorId)
							&& UInt16.TryParse(p, System.Globalization.NumberStyles.HexNumber, null, out productId)
							&& IsCompatibleUSBId(new CUSBID(vendorId, productId)))
							newDevicePaths.Add(devicePath);
					}
				}
			}
		}
		
		return newDevicePaths;
	}
	
	/// <summary>
	/// Each device gets its own background thread, named after its path.
	/// </summary>
	void StartUSBConnectDeviceThread(CUSB_DEVICE_INFO_STRUCT p_USBDeviceInfo)
	{
		Thread usbDeviceInfoThread = new Thread(delegate() 
		{ 
			USBConnectDeviceThread(this, p_USBDeviceInfo); 
		}); 
		
		usbDeviceInfoThread.IsBackground = true; 
		usbDeviceInfoThread.Priority = ThreadPriority.AboveNormal; 
		usbDeviceInfoThread.Name = "USBConnectDeviceThread - " + p_USBDeviceInfo.Device.DevicePath;
		usbDeviceInfoThread.Start();
	}
	
	void StartUSBStatusDeviceThread(CUSB_DEVICE_INFO_STRUCT p_USBDeviceInfo)
	{
		Thread usbDeviceInfoThread = new Thread(delegate() 
		{ 
			USBStatusDeviceThread(this, p_USBDeviceInfo); 
		}); 
		
		usbDeviceInfoThread.IsBackground = true; 
		usbDeviceInfoThread.Priority = ThreadPriority.AboveNormal; 
		usbDeviceInfoThread.Name = "USBStatusDeviceThread - " + p_USBDeviceInfo.Device.DevicePath;
		usbDeviceInfoThread.Start();
	}
	
	/// <summary>
	/// Polls every 500 ms until m_RunningFlag is cleared; a ThreadAbortException from Stop ends it
	/// at once.
	/// </summary>
	void USBMonitoringThread()
	{
		try
		{		
			while(m_RunningFlag)
			{
				// Copy pointer to make sure not to cause any lockings
				List<String> newUsbDeviceList = new List<String>(Win32Hid.DevicePaths ?? new String[0]);
				
				// Filter device paths to be sure to get device paths not to cause problems with Usb.dll
				newUsbDeviceList = FilterDevicePaths(newUsbDeviceList);
				
				// Devices are only considered when the Win32 path list is present at this moment.
				if(Win32Hid.DevicePaths != null)
				{
					foreach(String devicePath in newUsbDeviceList)
					{
						try
						{						
							CUSB_DEVICE_INFO_STRUCT usbDeviceInfo = GetUSBDeviceInfo(devicePath);
							
							if(usbDeviceInfo == null)
							{								
								// Paths removed less than 2000 ms ago are skipped until the next
								// poll after that window.
								if(!IsEarlyEjectedDevice(devicePath))
								{
									CUSBHIDDevice usbDevice = new CUSBHIDDevice(devicePath);
									
									try
									{
										// Device may be connected but not complete configured yet, opening might be failed.
										usbDevice.Open();
										// The open/close probe throws when the device is not
										// ready, which lands in the catch below and retries on the
										// next poll.
										usbDevice.Close();
										
										if(IsCompatibleUSBDevice(usbDevice))
										{
											CDebug.Out("USBMonitoringThread - Compatible device found: " + usbDevice.DevicePath);
											
											// The entry starts as REMOVED; only a successful
											// connect sets CONNECTED.
											usbDeviceInfo = new CUSB_DEVICE_INFO_STRUCT(USB_DEVICE_INFO_STATE.REMOVED, usbDevice, null);
											
											// Added before the connect thread starts, so the next
											// poll finds it in the dictionary and does not start a
											// second thread.
											AddUSBDeviceInfo(usbDeviceInfo);											
											StartUSBConnectDeviceThread(usbDeviceInfo);
										}
										else
										{
											usbDevice.Dispose();
										}
									}
									catch(ThreadAbortException)
									{									
										usbDevice.Dispose();
										return;
									}
									catch
									{				
										usbDevice.Dispose();
									}
								}
							}
						}
						catch(ThreadAbortException)
						{							
							return;
						}
						catch
						{
						}
					}
				}
				
				Thread.Sleep(500);
			}
		}
		catch(ThreadAbortException)
		{
		}
	}
	
	/// <summary>
	/// Registers itself for the watchdog, then retries creating the device interface until it
	/// succeeds or 7500 ms pass; on timeout or error the device is removed.
	/// </summary>
	void USBConnectDeviceThread(CUSBInterfaceManagerEx p_USBInterfaceManager, CUSB_DEVICE_INFO_STRUCT p_USBDeviceInfo)
	{					
		CUSBConnectDeviceThreadInfo threadInfo = new CUSBConnectDeviceThreadInfo(Thread.CurrentThread, m_USB_CONNECT_DEVICE_THREAD_RUNTIME);
		
		try
		{					
			AddUsbConnectDeviceThreadInfo(threadInfo);
			
			// Eight report descriptors in pairs of sizes 8, 16, 32 and 63, given to the device
			// before the stream is built on it.
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(1, 8));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(2, 8));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(3, 16));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(4, 16));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(5, 32));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(6, 32));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(7, 63));	
			p_USBDeviceInfo.Device.AddReportDescriptor(new CUSBHIDReportDescriptor(8, 63));	
			
			CUSBHardwareMultiStream multiStream = new CUSBHardwareMultiStream();
			multiStream.Create(p_USBDeviceInfo.Device, 0);
			
			DEVICE_INTERFACE_RESULT createResult = DEVICE_INTERFACE_RESULT.OK;
			
			CTimeoutMonitor timeoutMonitor = new CTimeoutMonitor();
			timeoutMonitor.Start(m_USB_CONNECT_DEVICE_THREAD_RUNTIME);
			
			// A fresh CDeviceInterface is created on each attempt.
			do
			{
				p_USBDeviceInfo.DeviceInterface = new CDeviceInterface();
				if((createResult = p_USBDeviceInfo.DeviceInterface.Create(multiStream)) == DEVICE_INTERFACE_RESULT.OK)
				{
					CDebug.Out("USBConnectDeviceThread - Device connected: " + p_USBDeviceInfo.Device.DevicePath + " ID: " + p_USBDeviceInfo.DeviceInterface.ToString());
					p_USBDeviceInfo.State = USB_DEVICE_INFO_STATE.CONNECTED;

					// With no subscriber the loop still ends, because createResult is OK, and
					// falls through to RemoveUSBDeviceInfo, so the device is dropped.
					if(InterfaceAddEvent != null)
					{
						InterfaceAddEvent(this, p_USBDeviceInfo.DeviceInterface);
						return;
					}
				}
			}
			while(createResult != DEVICE_INTERFACE_RESULT.OK && timeoutMonitor.GetTimeLeft() > 0);
			
			// Reached when the time budget ran out or no add handler was attached.
			RemoveUSBDeviceInfo(p_USBDeviceInfo.Device.DevicePath);
		}
		
		catch(ThreadAbortException)
		{
			// Taken when the watchdog aborts a connect that ran past its limit.
			if(p_USBDeviceInfo != null && p_USBDeviceInfo.Device != null)
			{
				p_USBDeviceInfo.Device.Close();
				p_USBDeviceInfo.Device.Dispose();
			}
			RemoveUSBDeviceInfo(p_USBDeviceInfo.Device.DevicePath);
		}
		
		catch
		{
			if(p_USBDeviceInfo != null && p_USBDeviceInfo.Device != null)
			{
				p_USBDeviceInfo.Device.Close();
				p_USBDeviceInfo.Device.Dispose();
			}
			RemoveUSBDeviceInfo(p_USBDeviceInfo.Device.DevicePath);
		}
		
		finally
		{
			// Runs on every exit path so the watchdog stops tracking this thread.
			RemoveUsbConnectDeviceThreadInfo(threadInfo);
		}
	}
	
	/// <summary>
	/// Every 1500 ms starts one probe thread per tracked device, working from a snapshot so later
	/// changes to the dictionary do not disturb the loop.
	/// </summary>
	void USBStatusThread()
	{
		try
		{
			while(m_RunningFlag)
			{    		
				List<CUSB_DEVICE_INFO_STRUCT> usbDeviceInfoStructs = null;
				
				// Copy Values in order to get a copy of the current list instead of just by reference
				// If not copied by content there could be problems with loop exceptions when by changing during
				// a loop is iterated.
				lock(m_SyncRoot)
				{
					// The same lock as the writers, so the dictionary does not change during this
					// copy.
					usbDeviceInfoStructs = new List<CUSB_DEVICE_INFO_STRUCT>(m_USBDeviceInfoStructs.Values);
				}
				
				foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfo in usbDeviceInfoStructs)
				{					
					StartUSBStatusDeviceThread(usbDeviceInfo);
				}

				Thread.Sleep(1500);
			}
		}
		catch{
		}
	}
	
	/// <summary>
	/// Probes one device for up to 400 ms and removes it if no attempt succeeds in that time.
	/// </summary>
	void USBStatusDeviceThread(CUSBInterfaceManagerEx p_USBInterfaceManager, CUSB_DEVICE_INFO_STRUCT p_USBDeviceInfo)
	{
		try
		{
			CTimeoutMonitor timeoutMonitor = new CTimeoutMonitor();
			timeoutMonitor.Start(m_USB_STATUS_DEVICE_THREAD_RUNTIME);

			do
			{
				try
				{
					// Locking the device keeps concurrent probe threads for the same device from
					// opening it at once.
					lock(p_USBDeviceInfo.Device)
					{
						// Only a closed device is probed by open/close; a device in any other
						// state counts as present and the thread returns.
						if(p_USBDeviceInfo.Device.ConnectionState == DEVICE_CONNECTION_STATE.CLOSED)
						{									
							p_USBDeviceInfo.Device.Open();
							p_USBDeviceInfo.Device.Close();
							p_USBDeviceInfo.Device.Dispose();
						}
						
						return;
					}
				}
				catch(ThreadAbortException)
				{
				}
				catch
				{
					// Each failed open waits 50 ms, so the 400 ms budget allows several attempts
					// before removal.
					Thread.Sleep(50);
				}
			}
			while(timeoutMonitor.GetTimeLeft() > 0);
			
			// Reached only when every attempt failed, which moves the device to the discarded list
			// and raises the remove event.
			RemoveUSBDeviceInfo(p_USBDeviceInfo.Device.DevicePath);
		}
		catch
		{
		}
	}
	
	/// <summary>
	/// Every 250 ms aborts connect threads older than their MaxRuntime, giving each 2000 ms to
	/// finish first.
	/// </summary>
	void USBConnectDeviceWatchdogThread()
	{
		while(true)
		{
			try
			{
				CUSBConnectDeviceThreadInfo[] array = GetUsbConnectDeviceThreadInfo();
                       
				if(array != null)
				{
					foreach(CUSBConnectDeviceThreadInfo threadInfo in array)
					{
						// Example: a connect thread started 8000 ms ago exceeds its 7500 ms limit
						// and is joined, then aborted.
						if((DateTime.Now - threadInfo.TimeStarted).TotalMilliseconds > threadInfo.MaxRuntime)
						{
							// Condition to close threads on app close early (while threads were running)
							if(!threadInfo.Thread.Join(2000))
							{
								threadInfo.Thread.Abort();
							}
							
							// Removed here as well as in the connect thread's finally block;
							// removing an absent entry has no effect.
							RemoveUsbConnectDeviceThreadInfo(threadInfo);
						}
					}
				}
				
				Thread.Sleep(250);
			}
			catch(ThreadAbortException)
			{
				break;
			}
			catch
			{
			}
		}
	}
	
	/// <summary>
	/// Returns OK whether or not the interface was found; a match is closed, removed and reported
	/// through InterfaceRemoveEvent.
	/// </summary>
	public INTERFACE_MANAGER_RESULT Eject(IDeviceInterface p_Interface)
	{
		lock(m_SyncRoot)
		{
			foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfo in m_USBDeviceInfoStructs.Values)
			{
				if(usbDeviceInfo.DeviceInterface == p_Interface)
				{
					// RemoveUSBDeviceInfo closes the device again and disposes it.
					usbDeviceInfo.Device.Close();
					
					RemoveUSBDeviceInfo(usbDeviceInfo.Device.DevicePath);
					
					CDebug.Out("CUSBInterfaceManager::Eject - Device ejected: " + usbDeviceInfo.Device.DevicePath);
					
					return INTERFACE_MANAGER_RESULT.OK;
				}
			}
			
			return INTERFACE_MANAGER_RESULT.OK;
		}
	}
	
	/// <summary>
	/// Returns a new list on each call, built under the lock, so callers can enumerate it freely;
	/// it includes devices still in the connect phase.
	/// </summary>
	public List<IDeviceInterface> Interfaces
	{
		get
		{
			lock(m_SyncRoot)
			{
				List<IDeviceInterface> deviceInterfaces = new List<IDeviceInterface>();
				
				foreach(CUSB_DEVICE_INFO_STRUCT usbDeviceInfo in m_USBDeviceInfoStructs.Values)
				{
					deviceInterfaces.Add(usbDeviceInfo.DeviceInterface);
				}
				
				return deviceInterfaces;
			}
		}
	}

	public INTERFACE_MANAGER_RESULT RefreshDevices() {
		// This function is no longer needed since the device path is filtered instead of hard coded.
		return INTERFACE_MANAGER_RESULT.OK;
	}
}

}
