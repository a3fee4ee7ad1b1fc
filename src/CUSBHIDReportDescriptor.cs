/*
 * Describes one HID report: its ID and how many payload bytes follow the ID byte. The constructor
 * throws ArgumentOutOfRangeException for a payload size of 0 or less or for a negative ID, and
 * both values are fixed after that.
 */
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUSBHIDReportDescriptor
    {
        private int m_ReportId;
        public int ReportId
        {
            get { return m_ReportId; }
        }

        private int m_PayloadSizeBytes;
        public int PayloadSizeBytes
        {
            get { return m_PayloadSizeBytes; }
        }

        public CUSBHIDReportDescriptor(int p_ReportId, int p_PayloadSizeBytes)
        {
            if ((p_PayloadSizeBytes <= 0) || (p_ReportId < 0))
            {
                throw new ArgumentOutOfRangeException();
            }

            m_ReportId = p_ReportId;
            m_PayloadSizeBytes = p_PayloadSizeBytes;
        }
    }
}
