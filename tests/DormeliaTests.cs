/*
 * Tests the Dormelia tracing library in two ways: by running copies of the example program with an
 * edited config and reading back the XML it traces, and by driving TraceMessage, TypeFilter,
 * TraceManager, the publishers and the config section handler directly in this process. Example
 * prepares a program copy and RunExample feeds it lines. ReadTraceFile turns a trace file into
 * TraceMessage objects, and the notification tests use it as well. Parallel runs are off for the
 * whole assembly, so tests that set the process-wide MONO_EVENTLOG_TYPE variable or fill the
 * static RecordingPublisher list run one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Dormelia.Diagnostics;
using Dormelia.Diagnostics.Publishers;
using Xunit;
using TraceLevel = Dormelia.Diagnostics.TraceLevel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecuBat.Tests
{
	public class DormeliaTests
	{
		/// <summary>
		/// Exact attribute text of the two publisher elements and the catch-all switch as the
		/// example's config holds them; Example finds them by plain string replacement, so any
		/// change in quoting or spacing in that config makes the replacement silently match
		/// nothing.
		/// </summary>
		private const string EventLogPublisher = "mode=\"on\" assembly=\"Dormelia.Diagnostics\" type=\"Dormelia.Diagnostics.Publishers.TraceEventLogPublisher\"";
		private const string TraceSvrPublisher = "mode=\"on\" assembly=\"Dormelia.Diagnostics\" type=\"Dormelia.Diagnostics.Publishers.TraceSvrPublisher\"";
		private const string AllSwitch = "<switch type=\"*\" level=\"4\" />";

		/// <summary>
		/// The example with only the publishers named kept on, and its switches replaced.
		/// </summary>
		private static string Example(string switches, bool eventLog = false, bool traceSvr = false, int traceSvrPort = 0)
		{
			// Each publisher's attribute text is replaced either by itself or by the same text
			// with mode off; the port 8085 in the trace server url becomes traceSvrPort; the
			// catch-all switch becomes switches, so passing AllSwitch leaves it as it was.
			return TestHelper.CopyApp("DormeliaExample.exe", config => config
				.Replace(EventLogPublisher, eventLog ? EventLogPublisher : EventLogPublisher.Replace("\"on\"", "\"off\""))
				.Replace(TraceSvrPublisher, traceSvr ? TraceSvrPublisher : TraceSvrPublisher.Replace("\"on\"", "\"off\""))
				.Replace("tcp://127.0.0.1:8085/", "tcp://127.0.0.1:" + traceSvrPort + "/")
				.Replace(AllSwitch, switches));
		}

		/// <summary>
		/// Passes input to TestHelper.Run along with the level and the fixed category Tests as
		/// arguments; the trace assertions later expect that category on every message.
		/// </summary>
		private static string RunExample(string dir, string input, string level)
		{
			return TestHelper.Run(Path.Combine(dir, "DormeliaExample.exe"), dir, input, level, "Tests");
		}

		/// <summary>
		/// A missing file yields an empty list rather than an exception, so a run that published
		/// nothing reads as no messages.
		/// </summary>
		public static List<TraceMessage> ReadTraceFile(string file)
		{
			List<TraceMessage> messages = new List<TraceMessage>();
			if (!File.Exists(file))
				return messages;
			XmlReaderSettings settings = new XmlReaderSettings();
			// A trace file holds one element after another with no single root, which Document
			// conformance would reject.
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			using (XmlReader reader = XmlReader.Create(file, settings))
			{
				// Non-element nodes are stepped over one Read at a time; at an element, ReadXml is
				// relied on to move the reader past that element, otherwise this loop would never
				// finish.
				while (!reader.EOF)
				{
					if (reader.NodeType != XmlNodeType.Element)
					{
						reader.Read();
						continue;
					}
					TraceMessage message = new TraceMessage();
					message.ReadXml(reader);
					messages.Add(message);
				}
			}
			return messages;
		}

		[Fact]
		public void ExampleTracesLinesWithTheirCallerThroughTheTypeSwitch()
		{
			// The type switch at level 2 comes before the catch-all at level 4, so the program's
			// own type follows level 2: the Warning run is traced and the Information run is not,
			// even though the catch-all alone would pass both.
			string dir = Example("<switch type=\"Dormelia.Diagnostics.Example.Program\" level=\"2\" />" + AllSwitch);
			RunExample(dir, "first line\nsecond line\n", "Warning");
			RunExample(dir, "not traced\n", "Information");

			List<TraceMessage> messages = ReadTraceFile(Path.Combine(dir, "trace.xml"));
			Assert.Equal(new[] { "first line", "second line" }, messages.ConvertAll(m => m.Body).ToArray());
			Assert.Equal(TraceLevel.Warning, messages[0].Level);
			Assert.Equal("Tests", messages[0].Category);
			Assert.Equal("Dormelia.Diagnostics.Example.Program", messages[0].TypeName);
			// Contains is used because MethodName holds the method's signature text, as in the
			// round-trip test's Void Run().
			Assert.Contains("Main", messages[0].MethodName);
			Assert.Equal(Environment.MachineName, messages[0].MachineName);
			// The app domain name reported is the executable's file name.
			Assert.Equal("DormeliaExample.exe", messages[0].AppDomainName);
		}

		[Fact]
		public void EventLogPublisherWritesAnEntryWithTheLevelsSeverity()
		{
			// Only the event log publisher is on; the test then reads the entry files written
			// below the eventlog/Application folder of the app copy.
			string dir = Example(AllSwitch, eventLog: true);
			RunExample(dir, "to the event log\n", "Error");

			string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "eventlog", "Application"), "*.log", SearchOption.AllDirectories)[0]);
			// The entry type is written as its integer value, so the expected text is built from
			// the enum's number.
			Assert.Contains("EntryType: " + (int) EventLogEntryType.Error, entry);
			Assert.Contains("Source: DormeliaExample", entry);
			Assert.Contains("<Body>to the event log</Body>", entry);
		}

		[Fact]
		public void EventLogKeepsErrorAndWarningAndWritesOtherLevelsAsInformation()
		{
			string folder = TestHelper.NewFolder();
			// Points the event log at files under the new folder; it is reset to null once
			// publishing is done so later code in this process gets the default log again.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
			NameValueCollection settings = new NameValueCollection();
			settings["source"] = "DormeliaTests";
			TraceEventLogPublisher publisher = new TraceEventLogPublisher();
			foreach (TraceLevel level in new[] { TraceLevel.Error, TraceLevel.Warning, TraceLevel.Information, TraceLevel.Verbose })
				publisher.Publish(new TraceMessage(level.ToString(), "", level), settings);
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);

			string[] entries = Directory.GetFiles(Path.Combine(folder, "Application"), "*.log", SearchOption.AllDirectories);
			// Entry files are named by number, so they are sorted numerically; a string sort would
			// put 10 before 2 and scramble the level order.
			Array.Sort(entries, (a, b) => int.Parse(Path.GetFileNameWithoutExtension(a)).CompareTo(int.Parse(Path.GetFileNameWithoutExtension(b))));
			// Error and Warning keep their entry types while both Information and Verbose come out
			// as Information; Substring(11) skips the eleven characters of the EntryType prefix.
			Assert.Equal(new[] { EventLogEntryType.Error, EventLogEntryType.Warning, EventLogEntryType.Information, EventLogEntryType.Information },
				Array.ConvertAll(entries, e => (EventLogEntryType) int.Parse(Array.Find(File.ReadAllLines(e), l => l.StartsWith("EntryType: ")).Substring(11))));
		}

		[Fact]
		public void TraceServerPublisherHandsTheWholeMessageToTheTraceServer()
		{
			// Binding to port 0 lets the system pick a free port; the listener is stopped at once
			// so the trace server can bind that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			StringBuilder printed = new StringBuilder();
			// The trace server's config gets a dateTimeFormat setting, which the final assertion
			// relies on when it matches the printed timestamp against today's date in the same
			// format.
			string app = TestHelper.CopyApp("TraceServer.exe", config => config.Replace("<configuration>",
				"<configuration><appSettings><add key=\"dateTimeFormat\" value=\"yyyy-MM-dd\" /></appSettings>"));
			using (Process server = TestHelper.Start(Path.Combine(app, "TraceServer.exe"), app, port.ToString()))
			{
				// Output lines arrive on a reader thread, hence the lock on the shared builder.
				server.OutputDataReceived += (sender, e) => { lock (printed) printed.AppendLine(e.Data); };
				server.BeginOutputReadLine();
				try
				{
					// Waits at most 50 × 100 ms = 5 s for the server's listening line, then for
					// the traced body; a timeout just falls through to the assertions.
					for (int i = 0; i < 50 && !printed.ToString().Contains("listening"); i++)
						Thread.Sleep(100);
					RunExample(Example(AllSwitch, traceSvr: true, traceSvrPort: port), "over remoting\n", "Warning");
					for (int i = 0; i < 50 && !printed.ToString().Contains("over remoting"); i++)
						Thread.Sleep(100);
				}
				finally
				{
					// The server sleeps forever after starting, so it has to be killed, and
					// finally makes that happen even when the run throws.
					server.Kill();
				}
			}
			Assert.Contains("Level: 'Warning', Body: 'over remoting', Category: 'Tests', Type Name: 'Dormelia.Diagnostics.Example.Program'", printed.ToString());
			Assert.Contains("Timestamp: '" + DateTime.Now.ToString("yyyy-MM-dd") + "'", printed.ToString());
		}

		[Fact]
		public void SavedConfigChangesWhatTheRunningProgramPublishes()
		{
			// The example is started as a live process here, not run to completion, so it reads
			// its config again while running.
			string dir = Example(AllSwitch);
			string config = Path.Combine(dir, "DormeliaExample.exe.config");
			string original = File.ReadAllText(config);
			using (Process example = TestHelper.Start(Path.Combine(dir, "DormeliaExample.exe"), dir, "Warning", "Tests"))
			{
				example.StandardInput.WriteLine("before");
				// Each pause gives the program time to notice the rewritten config before the next
				// line is written.
				Thread.Sleep(1500);
				// An unknown attribute breaks the section; the line written after it is still
				// traced, so a broken config keeps the last good settings in force.
				File.WriteAllText(config, original.Replace("<traceManagement", "<traceManagement broken"));
				Thread.Sleep(1500);
				example.StandardInput.WriteLine("after broken config");
				Thread.Sleep(1500);
				// A catch-all level of 1 stops Warning messages, so the last line never reaches
				// the trace file.
				File.WriteAllText(config, original.Replace(AllSwitch, "<switch type=\"*\" level=\"1\" />"));
				Thread.Sleep(1500);
				example.StandardInput.WriteLine("after switch change");
				// Closing standard input ends the program's input loop, letting WaitForExit
				// return.
				example.StandardInput.Close();
				example.WaitForExit();
			}
			Assert.Equal(new[] { "before", "after broken config" },
				ReadTraceFile(Path.Combine(dir, "trace.xml")).ConvertAll(m => m.Body).ToArray());
		}

		[Fact]
		public void TraceMessageXmlReadsBackAndCopiesItsInformation()
		{
			NameValueCollection info = new NameValueCollection();
			info["user"] = "alice";
			// The body holds XML special characters to check that they are escaped on write and
			// restored on read.
			TraceMessage message = new TraceMessage("body <&>", "category", info, TraceLevel.Warning);
			message.TypeName = "Some.Type";
			message.MethodName = "Void Run()";
			// TimeStamp is set to a whole second so it can compare equal after the XML round trip.
			message.TimeStamp = new DateTime(2026, 3, 4, 5, 6, 7);

			TraceMessage read = new TraceMessage();
			read.ReadXml(XmlReader.Create(new StringReader(message.ToXmlString())));
			Assert.Equal(message.MessageID, read.MessageID);
			Assert.Equal(message.Body, read.Body);
			Assert.Equal(TraceLevel.Warning, read.Level);
			Assert.Equal("Void Run()", read.MethodName);
			Assert.Equal(message.TimeStamp, read.TimeStamp);
			Assert.Equal("alice", read.AdditionalInformation["user"]);

			Assert.Contains("Additional Information: 'user: alice; '", message.ToClearTextString());
			// Changing the clone's AdditionalInformation must leave the original's untouched, so
			// Clone does not share that collection.
			TraceMessage clone = (TraceMessage) message.Clone();
			clone.AdditionalInformation["user"] = "bob";
			Assert.Equal("alice", message.AdditionalInformation["user"]);
			Assert.Equal(typeof(TraceLevel), TraceMessage.GetItemType(TraceMessageItemType.Level));
			Assert.Null(message.GetItem(TraceMessageItemType.None));
			// A null information collection is written as an empty AdditionalInformation element.
			Assert.Contains("<AdditionalInformation />", new TraceMessage("body", "", null, TraceLevel.Error).ToXmlString());
		}

		[Fact]
		public void TypeFilterPassesLevelsUpToTheSwitchWithExactTypesBeforeTheStar()
		{
			// An empty filter passes nothing, not even Error.
			TypeFilter filter = new TypeFilter();
			Assert.False(filter.IsValidToPublish("Any", TraceLevel.Error));
			filter.AddType("*", TraceLevel.Verbose);
			filter.AddType("Quiet", TraceLevel.Off);
			filter.AddType("Some", TraceLevel.Information);
			// A second AddType for the same type replaces the first: Some now passes Warning but
			// no longer Information.
			filter.AddType("Some", TraceLevel.Warning);
			Assert.True(filter.IsValidToPublish("Some", TraceLevel.Warning));
			Assert.False(filter.IsValidToPublish("Some", TraceLevel.Information));
			// An exact entry at Off blocks even Error, although the star entry alone would pass
			// it.
			Assert.False(filter.IsValidToPublish("Quiet", TraceLevel.Error));
			Assert.True(filter.IsValidToPublish("Other", TraceLevel.Verbose));
			// A message at level Off never passes, even under a Verbose star entry.
			Assert.False(filter.IsValidToPublish("Other", TraceLevel.Off));
		}

		/// <summary>
		/// Records each published body together with the publisher's tag setting; the list is
		/// static and synchronized so the test can read what the manager published from its own
		/// thread.
		/// </summary>
		public class RecordingPublisher : ITracePublisher
		{
			public static ArrayList Published = ArrayList.Synchronized(new ArrayList());

			public void Publish(TraceMessage traceMsg, NameValueCollection configSettings)
			{
				Published.Add(traceMsg.Body + " " + configSettings["tag"]);
			}
		}

		[Fact]
		public void ManagerPublishesOnlyWithTracingAndThePublisherOn()
		{
			// The static list outlives earlier runs, so it is emptied first.
			RecordingPublisher.Published.Clear();
			foreach (string modes in new[] { "on on", "off on", "on off" })
			{
				TraceSettings settings = new TraceSettings();
				// The mode string reads as tracing mode, then publisher mode; it doubles as the
				// tag, so each recorded line names the combination that published it.
				settings.Mode = modes.StartsWith("on") ? TraceMode.On : TraceMode.Off;
				settings.TraceTypeFilter.AddType("*", TraceLevel.Verbose);
				PublisherSettings publisher = new PublisherSettings();
				publisher.Mode = modes.EndsWith("on") ? PublisherMode.On : PublisherMode.Off;
				// The full assembly name and type name let the manager load RecordingPublisher.
				publisher.AssemblyName = typeof(RecordingPublisher).Assembly.FullName;
				publisher.TypeName = typeof(RecordingPublisher).FullName;
				// The extra attribute reaches the publisher in its configSettings, which is how
				// the tag gets recorded.
				publisher.AddOtherAttribute("tag", modes);
				settings.AddPublisher(publisher);
				TraceManager manager = new TraceManager(settings);
				manager.StartWork();
				manager.Write(new TraceMessage("message", "", TraceLevel.Error));
				// The pause gives the manager time to publish before EndWork.
				Thread.Sleep(500);
				manager.EndWork();
				// Starting again after EndWork must publish again; of the three combinations, only
				// on/on records both messages.
				manager.StartWork();
				manager.Write(new TraceMessage("restarted", "", TraceLevel.Error));
				Thread.Sleep(500);
				manager.EndWork();
			}
			Assert.Equal(new object[] { "message on on", "restarted on on" }, RecordingPublisher.Published.ToArray());
		}

		[Fact]
		public void TextFileRollsOverOnlyPastTheSizeByMovingOrDeleting()
		{
			string dir = TestHelper.NewFolder();
			string file = Path.Combine(dir, "trace.xml");
			NameValueCollection settings = new NameValueCollection();
			settings["filename"] = file;
			// rollovermode is changed between steps; the file starts at exactly 1024 bytes.
			settings["rolloversize"] = "1";
			TraceTextFilePublisher publisher = new TraceTextFilePublisher();

			settings["rollovermode"] = "MOVE";
			File.WriteAllText(file, new string('x', 1024));
			// A 1024-byte file is not rolled over, so the message is appended and the folder still
			// holds a single file.
			publisher.Publish(new TraceMessage("kept", "", TraceLevel.Error), settings);
			Assert.StartsWith("xxx", File.ReadAllText(file));
			Assert.Single(Directory.GetFiles(dir));

			File.AppendAllText(file, "x");
			// Now the file is larger, so MOVE renames it to a name ending in _trace.xml and starts
			// a fresh trace.xml whose first message is the new one.
			publisher.Publish(new TraceMessage("moved", "", TraceLevel.Error), settings);
			Assert.Equal("moved", ReadTraceFile(file)[0].Body);
			Assert.Contains("kept", File.ReadAllText(Directory.GetFiles(dir, "*_trace.xml")[0]));

			// The lower-case mode is accepted, so the mode is compared without regard to case.
			settings["rollovermode"] = "delete";
			File.AppendAllText(file, new string('x', 1025));
			publisher.Publish(new TraceMessage("deleted", "", TraceLevel.Error), settings);
			Assert.Equal("deleted", ReadTraceFile(file)[0].Body);
			// delete removes the oversized file instead of keeping it, so only the moved file and
			// the new trace.xml remain.
			Assert.Equal(2, Directory.GetFiles(dir).Length);
		}

		[Fact]
		public void ConfigWithoutARequiredAttributeIsRefused()
		{
			// Each section lacks one required attribute: the tracing mode, a publisher's assembly,
			// or a switch's level.
			foreach (string section in new[] {
				"<traceManagement />",
				"<traceManagement mode='on'><publishers><publisher mode='on' type='T' /></publishers></traceManagement>",
				"<traceManagement mode='on'><switches><switch type='*' /></switches></traceManagement>" })
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(section);
				Assert.Throws<ConfigurationException>(() => new TraceManagementSectionHandler().Create(null, null, doc.DocumentElement));
			}
		}
	}
}
