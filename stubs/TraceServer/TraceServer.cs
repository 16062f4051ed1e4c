// Stand-in for the remote trace server that TraceSvrPublisher reaches by url: a console that
// serves one ITraceSvr over a .NET Remoting TCP channel, prints each published message and hands
// it to the subscribed handlers. Usage: TraceServer.exe <port>  (url tcp://127.0.0.1:<port>/TraceSvr)
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Dormelia.Diagnostics;

namespace Dormelia.Diagnostics.Stubs {
	public class TraceSvr : MarshalByRefObject, ITraceSvr {
		private ArrayList _handlers = ArrayList.Synchronized(new ArrayList());

		public void Publish(TraceMessage traceMsg) {
			Console.WriteLine(traceMsg.ToClearTextString());
			foreach (TraceHandler handler in _handlers.ToArray()) {
				handler(this, new TraceEventArgs(traceMsg));
			}
		}
		public void Subscribe(TraceHandler handler) {
			_handlers.Add(handler);
		}
		public void Unsubscribe(TraceHandler handler) {
			_handlers.Remove(handler);
		}
		public bool Ping(TraceHandler handler) {
			return _handlers.Contains(handler);
		}
		public override object InitializeLifetimeService() {
			return null;
		}
	}

	public class TraceServer {
		public static void Main(string[] args) {
			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel = TypeFilterLevel.Full;
			IDictionary props = new Hashtable();
			props["port"] = Int32.Parse(args[0]);
			ChannelServices.RegisterChannel(new TcpChannel(props, null, provider), false);
			RemotingServices.Marshal(new TraceSvr(), "TraceSvr");
			Console.WriteLine("Trace server listening on tcp://127.0.0.1:" + args[0] + "/TraceSvr");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
