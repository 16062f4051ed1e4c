/*
 * Checks that LogManager passes both message and exception writes to the sink given to SetSink,
 * and throws ApplicationException for either kind of write once the sink is null.
 */
using System;
using System.Collections;
using SecuBat.Logging;
using SecuBat.Logging.Interface;
using Xunit;
using TraceLevel = Dormelia.Diagnostics.TraceLevel;

namespace SecuBat.Tests
{
	/// <summary>
	/// Records each write as level, category and text, taking the exception's Message for exception
	/// writes.
	/// </summary>
	public class RecordingSink : ILogSink
	{
		public ArrayList Messages = new ArrayList();

		public void WriteLogMessage(TraceLevel level, string message, string category)
		{
			Messages.Add(level + " " + category + " " + message);
		}

		public void WriteLogMessage(TraceLevel level, Exception ex, string category)
		{
			Messages.Add(level + " " + category + " " + ex.Message);
		}
	}

	public class LoggingTests
	{
		[Fact]
		public void WritesReachTheSinkAndWithoutASinkThrow()
		{
			RecordingSink sink = new RecordingSink();
			LogManager.SetSink(sink);
			LogManager.Write(TraceLevel.Warning, "text", "Category");
			LogManager.Write(TraceLevel.Error, new InvalidOperationException("failure"), "Other");
			Assert.Equal(new object[] { "Warning Category text", "Error Other failure" }, sink.Messages.ToArray());

			// Clearing the sink also leaves LogManager with none for whatever runs after this
			// test.
			LogManager.SetSink(null);
			Assert.Throws<ApplicationException>(() => LogManager.Write(TraceLevel.Error, "text", "Category"));
			Assert.Throws<ApplicationException>(() => LogManager.Write(TraceLevel.Error, new Exception(), "Category"));
		}
	}
}
