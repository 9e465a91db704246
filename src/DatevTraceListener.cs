using MelnoTec.Common;
using System;

namespace TorroNix
{
    /// <summary>
    /// Debug.Trace-listener for extracting into the login information for the DMS Log Cockpit. 
    /// </summary>
    public class DatevTraceListener : AppTraceListener
    {
        public DatevTraceListener() : base()
        {
            
        }

        public override string GetLogFileName(DateTime timestamp)
        {
            // One file per day, for example 20240105_Datev.log for a timestamp on that day.
            return timestamp.ToString("yyyyMMdd") + "_Datev.log";
        }
    }
}
