/*
 * Pairs a thread with a maximum runtime and the local time this record was built. All three values
 * are set once in the constructor and can only be read afterwards.
 */
using System;
using System.Threading;

namespace VELRORA.DEVICE_FRAMEWORK
{
    class CUSBConnectDeviceThreadInfo
    {
        /// <summary>
        /// These defaults are always overwritten, since the only constructor sets every field.
        /// </summary>
        private DateTime m_TimeStarted = DateTime.MaxValue;
        public DateTime TimeStarted
        {
            get { return m_TimeStarted; }
        }
        
        private int m_MaxRuntime = -1;
        public int MaxRuntime
        {
            get { return m_MaxRuntime; }
        }


        private Thread m_Thread;
        public Thread Thread
        {
            get { return m_Thread; }
        }
        
        public CUSBConnectDeviceThreadInfo(Thread p_Thread, int p_MaxRuntime)
        {
            m_TimeStarted = DateTime.Now;
            m_Thread = p_Thread;
            m_MaxRuntime = p_MaxRuntime;
        }
    }
}
