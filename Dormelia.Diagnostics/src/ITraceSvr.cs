/*
 * Trace server contract: publish messages, and subscribe, unsubscribe or ping with event handlers.
 */
using System.Runtime.Remoting.Lifetime;

namespace Dormelia.Diagnostics {
	public delegate void TraceHandler(object sender, TraceEventArgs args);
	public interface ITraceSvr {
		void Publish(TraceMessage traceMsg);
		void Subscribe(TraceHandler handler);
		void Unsubscribe(TraceHandler handler);
		bool Ping(TraceHandler handler);
	}
}
