using System;
using SecuBat.Logging.Interface;
using Dormelia.Diagnostics;

namespace SecuBat.Logging
{
    /// <summary>
    /// The log manager class solution
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// The single registered target shared by every caller; a later SetSink call replaces it,
        /// and it stays null until one is set.
        /// </summary>
        private static ILogSink _sink;

        /// <summary>
        /// Sets the sink.
        /// </summary>
        /// <param name="sink">The sink.</param>
        public static void SetSink(ILogSink sink)
        {
            // Passing null is accepted and puts the manager back into the unset state, so later
            // writes throw.
            _sink = sink;
        }

        /// <summary>
        /// Writes the specified level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        /// <param name="category">The category.</param>
        /// <exception cref="System.ApplicationException">No sink was provided at the moment!</exception>
        public static void Write(TraceLevel level, string message, string category)
        {
            if (_sink != null)
            {
                _sink.WriteLogMessage(level, message, category);
            }
            else
            {
                // Logging never silently drops a message: without a sink the caller gets an
                // exception instead.
                throw new ApplicationException("No sink was provided at the moment!");
            }
        }

        /// <summary>
        /// Writes the specified level.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="ex">The ex.</param>
        /// <param name="category">The category.</param>
        /// <exception cref="System.ApplicationException">No sink was provided at the moment!</exception>
        public static void Write(TraceLevel level, Exception ex, string category)
        {
            if (_sink != null)
            {
                // Same rule as the text overload, but the exception object itself goes to the
                // sink.
                _sink.WriteLogMessage(level, ex, category);
            }
            else
            {
                throw new ApplicationException("No sink was provided at the moment!");
            }
        }
    }
}
