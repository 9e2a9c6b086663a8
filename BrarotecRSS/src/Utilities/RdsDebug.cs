using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Rds.Diagnostics
{
    /// <summary>
    /// The app's trace: each line is timestamped, written to the debug output and kept in one bounded
    /// in-memory buffer, which the crash report and the debug page show. Safe to call from any thread.
    /// </summary>
    public static class RdsDebug
    {
        // Oldest lines are dropped once the buffer holds more characters than this.
        private const int iMaxBufferLength = 32000;

        private static readonly object oLock = new object();
        private static readonly Queue<string> qsLines = new Queue<string>();
        private static int iBufferLength = 0;

        public static void Log(string sMessage)
        {
            string sLine = DateTime.Now.ToString("HH:mm:ss.fff") + " " + sMessage + "\r\n";

            Debug.Write(sLine);

            lock (oLock)
            {
                qsLines.Enqueue(sLine);
                iBufferLength += sLine.Length;
                while (iBufferLength > iMaxBufferLength && qsLines.Count > 1)
                {
                    iBufferLength -= qsLines.Dequeue().Length;
                }
            }
        }

        /// <summary>
        /// The buffered lines, oldest first.
        /// </summary>
        public static string GetDebugBuffer()
        {
            lock (oLock)
            {
                return string.Concat(qsLines);
            }
        }
    }
}
