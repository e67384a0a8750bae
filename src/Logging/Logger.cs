using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>Logging of the library's errors</summary>
    public static class Logger
    {
        /// <summary>Writes an exception through System.Diagnostics.Trace</summary>
        /// <param name="ex">The exception to log</param>
        public static void Log(Exception ex)
        {
            // Output reaches only the listeners in Trace.Listeners; the missing-port test adds one
            // to catch it.
            Trace.WriteLine(ex);
        }
    }
}
