/*
 * Writes each message, with a fixed prefix, to the trace listeners and the console, and ignores
 * any exception either write throws.
 */
using System;
using System.Diagnostics;
namespace hydraDeploy
{
   static class LogRecord
    {
       public static void LogRec(string message)
        {
            try
            {
                Trace.WriteLine(string.Format("[HydraDeploy] {0}", message));
                // Flushed at once so the entry is not held back in listener buffers.
                Trace.Flush();
                Console.WriteLine(string.Format("[HydraDeploy] {0}", message));
            }
            catch (System.Exception )
            {
            }
        }
    }
}
