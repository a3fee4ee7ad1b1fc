/*
 * Writes trace text to the System.Diagnostics debug output, but only while DebugOutputEnable is
 * set, and indents each thread's lines by how deeply its Enter/Leave calls are nested. Enter and
 * Leave find the calling method from the stack trace and pass "Enter:" or "Leave:" text to Out.
 * Out keeps one depth per managed thread id in a dictionary guarded by a single lock. Indentation
 * stays balanced only when every Enter is matched by a Leave on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VELRORA.DEVICE_FRAMEWORK
{
    public class CDebug
    {
        /// <summary>
        /// Off by default, so Enter, Leave and Out do nothing until this is set.
        /// </summary>
        private static bool m_DebugOutputEnable = false;
        public static bool DebugOutputEnable
        {
            get { return m_DebugOutputEnable; }
            set { m_DebugOutputEnable = value; }
        }

        private static object m_SyncRoot = new object();
        /// <summary>
        /// Maps a managed thread id to that thread's current nesting depth; it is read and written
        /// only inside the lock on m_SyncRoot.
        /// </summary>
        private static Dictionary<int, int> m_IndentLevels = new Dictionary<int, int>();

        public static int CurrentThreadId
        {
            get
            {
                return System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
        }

        public static void Enter()
        {
            if(DebugOutputEnable)
            {
                // Frame 0 is Enter itself, so GetFrame(1) is the method that called Enter; if
                // DeclaringType is null, ?. yields null and the type part is left empty.
                StackTrace stackTrace = new StackTrace();
                Out("Enter: " + stackTrace.GetFrame(1).GetMethod().DeclaringType?.ToString() + "::" + stackTrace.GetFrame(1).GetMethod().Name);
            }
        }

        public static void Leave()
        {
            if (DebugOutputEnable)
            {
                StackTrace stackTrace = new StackTrace();
                Out("Leave: " + stackTrace.GetFrame(1).GetMethod().DeclaringType?.ToString() + "::" + stackTrace.GetFrame(1).GetMethod().Name);
            }
        }

        /// <summary>
        /// Adjusts Debug.IndentLevel and the stored depth, then writes the text at that indent.
        /// </summary>
        public static void Out(string p_DebugOutput)
        {
            if (DebugOutputEnable)
            {
                int indentLevel = 0;
                
                // Debug.IndentLevel is shared by the whole process, so it is set and the line is
                // written under one lock; without it another thread could change the indent
                // between the two steps.
                lock (m_SyncRoot)
                {
                    // A thread seen for the first time starts at depth 0.
                    if (!m_IndentLevels.ContainsKey(CurrentThreadId))
                    {
                        m_IndentLevels.Add(CurrentThreadId, indentLevel);
                    }
                    else
                    {
                        indentLevel = m_IndentLevels[CurrentThreadId];
                    }

                    // A Leave line is outdented before it is written so it lines up with its
                    // Enter, and depth never drops below 0; any text containing "Leave:" counts.
                    // Example: an Enter at depth 0 writes at 0 and stores 1; the matching Leave
                    // reads 1, writes at 0 and stores 0.
                    if ((p_DebugOutput.Contains("Leave:")) && (indentLevel > 0))
                    {
                        --indentLevel;
                    }

                    Debug.IndentLevel = indentLevel;
                    Debug.WriteLine(p_DebugOutput);

                    // Depth rises only after writing, so the Enter line stays at the outer level
                    // and only the lines after it are indented.
                    if (p_DebugOutput.Contains("Enter:"))
                    {
                        ++indentLevel;
                    }

                    m_IndentLevels[CurrentThreadId] = indentLevel;
                }
            }
        }
    }
}
