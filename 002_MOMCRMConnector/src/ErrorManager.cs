/*
 * Writes messages to the Windows Application event log under one fixed source, creating that
 * source when it is missing, and can copy the same text to a Tracer.
 */
using System;





namespace MOMCRMConnector

{
    public class ErrorManager
    {
        #region Constants & Members
        /// <summary>
        /// Event source name used for every entry written by this class.
        /// </summary>
        private static string m_eventName = "MomCrmConnector";

        public enum ErrorType
        {
            ERROR,
            WARNING,
            INFO
        }
        #endregion

        #region Constructor
        public ErrorManager()
        {
        }

        #endregion

        #region Log an error in Window's EventViewer

        /// <summary>
        /// The event log entry is written before tracing. A null tracer throws only after the entry
        /// is already written.
        /// </summary>
        public static void LogError(ErrorType errorType, string errorMsg, Tracer tracer)
        {
            LogError(errorType, errorMsg);
            tracer.Trace(errorMsg);
        }

        public static void LogError(ErrorType errorType, string errorMsg)
        {
            // Error is the default and is kept for any ErrorType value the switch does not map.
            System.Diagnostics.EventLogEntryType EventType = System.Diagnostics.EventLogEntryType.Error;
            System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog();

            //Let's check if the source already exists, if not let's add it.
            try
            {
                // Checking for or creating an event source can require administrative rights. Any
                // exception here or from WriteEntry is swallowed, so logging never fails the
                // caller, but the message is then lost from the event log.
                if (!System.Diagnostics.EventLog.SourceExists(m_eventName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(m_eventName, "Application");
                }

                eventLog.Source = m_eventName;

                //Let's get the right event log entry type.
                switch (errorType)
                {
                    case ErrorType.ERROR: EventType = System.Diagnostics.EventLogEntryType.Error; break;
                    case ErrorType.WARNING: EventType = System.Diagnostics.EventLogEntryType.Warning; break;
                    case ErrorType.INFO: EventType = System.Diagnostics.EventLogEntryType.Information; break;
                }
                eventLog.WriteEntry(errorMsg, EventType);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disposed in finally so the EventLog handle is released whether or not the write
                // succeeded.
                eventLog.Dispose();
            }
        }
        #endregion
    }
}
