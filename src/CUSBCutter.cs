using System;
using System.Diagnostics;
using System.Linq;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public class CUSBCutter
	{
		string m_SerialNumber = null;

		public CUSBCutter(string p_SerialNumber)
		{
			m_SerialNumber = p_SerialNumber;
		}

		public void Connect()
		{
			// The argument "0" connects and "1" disconnects the port.
			Command("0");
		}

		public void Disconnect()
		{
			Command("1");
		}

		void Command(string p_NewState)
		{
			Process p = new System.Diagnostics.Process();
			ProcessStartInfo si = new ProcessStartInfo();
			
			si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			// The relative path is resolved against the process working directory, not the
			// assembly folder.
			si.FileName = @".\usbcutter\USBswitchCmd.exe";
			// Whitespace and quotes are removed so the serial number stays a single argument on
			// the command line.
			string serialNumber = m_SerialNumber == null ? null : new string(m_SerialNumber.Where(c => !char.IsWhiteSpace(c) && c != '"').ToArray());
			si.Arguments = "-n " + serialNumber + " " + p_NewState;
			
			p.StartInfo = si;
			// The switch program is only started; nothing waits for it to exit or reads its exit
			// code, and the process handle is released at once.
			p.Start();
			p.Dispose();
		}
	}
}
