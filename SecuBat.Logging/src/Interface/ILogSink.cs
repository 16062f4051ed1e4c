using System;
using Dormelia.Diagnostics;

namespace SecuBat.Logging.Interface
{
    /// <summary>
    /// Target that LogManager hands every message to; the caller of the library supplies it.
    /// </summary>
    public interface ILogSink
    {
        void WriteLogMessage(TraceLevel level, string message, string category);

        void WriteLogMessage(TraceLevel level, Exception ex, string category);
    }
}
