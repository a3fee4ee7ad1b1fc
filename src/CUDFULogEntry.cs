/*
 * Holds one log message with its type and the local time it was recorded, and formats it as a
 * single line for the event logger.
 */
using pc_framework.library.udfu.flasher.log;
using System;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFULogEntry
    {
        private UDFU_LOG_ENTRY_TYPE m_Type;

        private DateTime m_Time;
        
        private String m_Message;

        public void Create(String p_Message, UDFU_LOG_ENTRY_TYPE p_Type)
        {
            m_Message = p_Message;
            m_Type = p_Type;
            // The timestamp is local time taken when Create runs.
            m_Time = DateTime.Now;
        }
        
        public override string ToString()
        {
            String s = "";
            // Types other than INFO and ERROR get an empty label. The time comes from
            // ToShortTimeString, so no date is shown and the format follows the current culture.
            switch (m_Type)
            {
                case UDFU_LOG_ENTRY_TYPE.INFO: s = LogMessages.INFO; break;
                case UDFU_LOG_ENTRY_TYPE.ERROR: s = LogMessages.ERROR; break;
            }
            return String.Format("[{0}] {1}: {2}",
                m_Time.ToShortTimeString(), s, m_Message);
        }

        public UDFU_LOG_ENTRY_TYPE Type
        {
            get { return m_Type; }
        }

        public DateTime Time
        {
            get { return m_Time; }
        }

        public String Message
        {
            get { return m_Message; }
        }
    }
}
