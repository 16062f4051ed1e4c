/*
 * Sends a trace message to the Windows event log as one entry whose text is the message's XML
 * form, under the event source named by the "source" setting; a missing message, settings
 * collection or source value ends the call quietly, and any failure is swallowed.
 */
using System.Diagnostics;
using System.Collections.Specialized;
using System.Resources;


namespace Dormelia.Diagnostics.Publishers
{
    #region Event Log Publisher

    /// <summary>
    /// Publishes a new trace message to the event log.
    /// </summary>
    public class TraceEventLogPublisher : ITracePublisher
    {
        /// <summary>
        /// Key looked up among the publisher element's extra attributes, the ones left after mode,
        /// assembly and type have been read.
        /// </summary>
        private const string TRACEEVENTLOG_PUBLISHER_SETTING_SOURCE = "source";

        public TraceEventLogPublisher() {}

        #region ITracePublisher

        public void Publish(TraceMessage traceMsg, NameValueCollection configSettings)
        {
            try
            {
                if (configSettings == null || traceMsg == null) return;
                
                string source = configSettings[TRACEEVENTLOG_PUBLISHER_SETTING_SOURCE];
            
                if (source == null) return;

                WriteToEventLog(traceMsg, source);
            }
            catch { } // Exceptions are suppressed..
        }
        #endregion

        #region Helper Methods

        private void WriteToEventLog(TraceMessage traceMsg, string source)
        {
            try
            {
                EventLogEntryType type = EventLogEntryType.Information;

                // Only Error and Warning get their own entry types; Information, Verbose and Off
                // all become Information entries.
                switch(traceMsg.Level)
                {
                    case TraceLevel.Error:
                        type = EventLogEntryType.Error;
                        break;

                    case TraceLevel.Warning:
                        type = EventLogEntryType.Warning;
                        break;

                    default:
                        type = EventLogEntryType.Information;
                        break;
                }

                EventLog.WriteEntry(source, traceMsg.ToXmlString(), type);
            }
            catch {} // Disregard the exception
        }
        #endregion
    }
    #endregion
}
