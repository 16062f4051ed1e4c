/*
 * Forwards a trace message to a remote trace server addressed by the "url" setting. Publish gets a
 * proxy through Activator.GetObject and starts the server's Publish asynchronously via a private
 * delegate, so the caller does not wait; PublishCallback then calls EndInvoke, where a failed
 * remote call surfaces. Null inputs are ignored, and exceptions in either step go to
 * System.Diagnostics.Trace instead of being thrown.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
namespace Dormelia.Diagnostics.Publishers {
	public class TraceSvrPublisher : ITracePublisher {
		private delegate void TraceSvrPostDelegate(TraceMessage traceMsg);
		private const string TRACESVRPUBLISHER_SETTING_URL = "url";
		public TraceSvrPublisher() {
		}
		public void Publish(TraceMessage traceMsg, NameValueCollection configSettings) {
			try {
				if (configSettings == null || traceMsg == null ) {
					return;
				}
				string url = configSettings[TRACESVRPUBLISHER_SETTING_URL];
				AsyncCallback publishCallback = new AsyncCallback(PublishCallback);
				ITraceSvr svr = (ITraceSvr) Activator.GetObject(typeof(ITraceSvr), url );
				if (svr != null) {
					TraceSvrPostDelegate del = new TraceSvrPostDelegate(svr.Publish);
					del.BeginInvoke(traceMsg, publishCallback, null);
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}
		public void PublishCallback(IAsyncResult ar) {
			try {
				TraceSvrPostDelegate del = (TraceSvrPostDelegate) ((AsyncResult) ar).AsyncDelegate;
				del.EndInvoke(ar);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}
	}
}
