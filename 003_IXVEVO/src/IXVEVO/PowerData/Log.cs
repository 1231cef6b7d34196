/*
 * Writes entries to the Application event log under the product's name, creating that source the
 * first time it is missing. A failure to write is swallowed, so logging never stops an install.
 */
using System;
using System.Diagnostics;

namespace IXVEVO.PowerData
{
    public static class Log
    {
        private const string EVENTLOG = "Application";

        public static void LogToEventLog(string sMessage, EventLogEntryType eType, int iEventId)
        {
            try
            {
                if (!EventLog.SourceExists(Constants.HPPOWERDATA))
                {
                    EventLog.CreateEventSource(Constants.HPPOWERDATA, EVENTLOG);
                }
                EventLog.WriteEntry(Constants.HPPOWERDATA, sMessage, eType, iEventId);
            }
            catch (Exception)
            {
            }
        }
    }
}
