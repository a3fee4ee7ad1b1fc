/*
 * Collects log entries in memory and notifies subscribers after every addition. Each Log overload
 * builds a CUDFULogEntry, appends it to the list and raises LogUpdate synchronously with the
 * logger itself as argument. ToString joins all entries, one per line, each ending in CRLF.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CUDFUEventLogger
    {
        private List<CUDFULogEntry> m_Logs = new List<CUDFULogEntry>();

        public event UDFULogUpdateEvent LogUpdate;

        public void Create()
        {
            
        }

        public void Log(String p_Message, UDFU_LOG_ENTRY_TYPE p_Type)
        {
            CUDFULogEntry logEntry = new CUDFULogEntry();
            logEntry.Create(p_Message, p_Type);
            m_Logs.Add(logEntry);
            OnUpdate();
        }

        public void Log(String p_Message, UDFU_LOG_ENTRY_TYPE p_Type, params Object[] p_Paramters)
        {
            CUDFULogEntry logEntry = new CUDFULogEntry();
            String message;
            try
            {
                // A literal backslash-n pair in the template is turned into a real newline before
                // formatting. If String.Format throws, for example for a {1} placeholder with only
                // one parameter, the raw template is logged instead, wrapped between markers after
                // a fixed prefix.
                message = String.Format(p_Message.Replace("\\n", "\n"), p_Paramters);
            }
            catch (Exception)
            {
                message = pc_framework.library.udfu.flasher.log.LogMessages.INVALID_MESSAGE_PARAMTER + 
                    " >>>  " + p_Message + "  <<<";
            }
            logEntry.Create(message, p_Type);
            m_Logs.Add(logEntry);
            OnUpdate();
        }

        private void OnUpdate()
        {
            // With no subscribers the event field is null and nothing is raised.
            if (this.LogUpdate != null)
            {
                this.LogUpdate(this);
            }
        }

        public void Clear()
        {
        }

        public List<CUDFULogEntry> Logs
        {
            // Returns the live list itself, so entries added later also appear through a reference
            // taken earlier.
            get { return m_Logs; }
        }

        public override string ToString()
        {
            String result = "";
            foreach (CUDFULogEntry entry in m_Logs)
            {
                result += entry.ToString() + "\r\n";
            }
            return result;
        }
    }
}
