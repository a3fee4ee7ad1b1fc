using System;
using System.Diagnostics;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Tracks one deadline; -1 means no limit, as with WaitOne.
    /// </summary>
    public class CTimeoutMonitor
    {
        private Stopwatch m_Stopwatch = new Stopwatch();
        private int m_Timeout = -1;

        public void Start(int p_Timeout)
        {
            m_Timeout = p_Timeout;
            m_Stopwatch.Reset();
            m_Stopwatch.Start();
        }

        /// <summary>
        /// Milliseconds left, 0 once run out, -1 with no limit.
        /// </summary>
        public int GetTimeLeft()
        {
            if (m_Timeout < 0)
            {
                return -1;
            }

            long l_TimeLeft = m_Timeout - m_Stopwatch.ElapsedMilliseconds;
            return (l_TimeLeft > 0) ? (int)l_TimeLeft : 0;
        }

        /// <summary>
        /// The smaller of the time left and p_Max.
        /// </summary>
        public int GetMinTimeLeft(int p_Max)
        {
            int l_TimeLeft = GetTimeLeft();
            return (l_TimeLeft < 0) ? p_Max : Math.Min(l_TimeLeft, p_Max);
        }
    }
}
