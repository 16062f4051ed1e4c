/*
 * Contract for sinks receiving a trace message with per-publisher settings.
 */
using System.Collections.Specialized;
namespace Dormelia.Diagnostics {
	public interface ITracePublisher {
		void Publish(TraceMessage traceMsg, NameValueCollection configSettings);
	}
}
