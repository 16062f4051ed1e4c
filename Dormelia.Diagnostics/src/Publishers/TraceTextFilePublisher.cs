using System;
using System.Threading;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
namespace Dormelia.Diagnostics.Publishers {
	/// <summary>
	/// Appends each message as its own indented TraceMessage element, so the file is a run of root
	/// elements rather than one XML document.
	/// </summary>
	public class TraceTextFilePublisher : ITracePublisher {
		#region Inner classes
		private enum RollOverMode {
			None = 0,
			Delete = 1,
			Move = 2
		}
		#endregion
		private const string TRACETEXTFILE_PUBLISHER_SETTING_FILENAME = "filename";
		private const string TRACETEXTFILE_PUBLISHER_SETTING_ROLLOVERSIZE = "rolloversize";
		private const string TRACETEXTFILE_PUBLISHER_SETTING_ROLLOVERMODE = "rollovermode";
		public TraceTextFilePublisher() {}
		/// <summary>
		/// Settings are "filename", "rolloversize" in kilobytes and "rollovermode" ("delete" or
		/// "move", any case). Errors are sent to Trace rather than thrown.
		/// </summary>
		public void Publish(TraceMessage traceMsg, NameValueCollection configSettings) {
			string fileName = null;
			string rolloverSizeAsString = null;
			string rolloverModeAsString = null;
			int rolloverSize = 0;
			RollOverMode rollMode = RollOverMode.None;
			try {
				if (configSettings == null || traceMsg == null) {
					return;
				}
				fileName = configSettings[TRACETEXTFILE_PUBLISHER_SETTING_FILENAME];
				rolloverSizeAsString = configSettings[TRACETEXTFILE_PUBLISHER_SETTING_ROLLOVERSIZE];
				rolloverModeAsString = configSettings[TRACETEXTFILE_PUBLISHER_SETTING_ROLLOVERMODE];
				if (fileName == null) {
					return;
				}
				if (fileName.Length == 0) {
					return;
				}
				if (rolloverModeAsString != null) {
					rolloverModeAsString = rolloverModeAsString.ToLower();
					switch(rolloverModeAsString) {
						case "delete":
							rollMode = RollOverMode.Delete;
							break;
						case "move":
							rollMode = RollOverMode.Move;
							break;
						default:
							rollMode = RollOverMode.None;
							break;
					}
				}
				if ( rollMode != RollOverMode.None) {
					try {
						if (rolloverSizeAsString != null && rolloverSizeAsString.Length > 0) {
							// Kilobytes to bytes, e.g. "512" gives 524288. Unparsable text leaves
							// 0.
							rolloverSize = Int32.Parse(rolloverSizeAsString) * 1024;
						}
					} catch (Exception ex) {
						rolloverSize = 0;
						System.Diagnostics.Trace.WriteLine(ex);
					}
				}
				// A missing, zero or negative size turns rollover off whatever the mode.
				if (rolloverSize <= 0) {
					rollMode = RollOverMode.None;
				}
				WriteToTextFile(traceMsg, fileName, rolloverSize, rollMode);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Writes the messages to a text file
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="fileName">The file name</param>
		/// <param name="rollOverSize">The size in bytes that will trigger a file roll over. A size of 0 or less will not allow the file to roll over.</param>
		/// <param name="rollMode">Move the rolled over file or delete it?</param>
		private void WriteToTextFile(TraceMessage message, string fileName, int rollOverSize, RollOverMode rollMode) {
			StreamWriter textWriter = null;
			XmlTextWriter xmlWriter = null;
			// Serializes writes through this instance only. Contention from other instances or
			// processes is handled by the IOException retry below.
			lock (this) {
				try {
					if (!Path.IsPathRooted(fileName)) {
						// Relative names resolve against the application base directory, not the
						// current directory.
						fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
					}
					FileInfo fi = new FileInfo(fileName);
					Directory.CreateDirectory(fi.DirectoryName);
					if (rollMode != RollOverMode.None) {
						// The size is checked before appending, so a file can pass the limit by
						// one message.
						if ( IsRollOverNeeded(fileName, rollOverSize) ) {
							RollOverFile(fileName, rollMode);
						}
					}
					bool retryWrite = true;
					int maxWaitMilliseconds = 1000;
					int minWaitMilliseconds = 40;
					int totalWaitMilliseconds = 0;
					bool writeFailed = false;
					Random rnd = new Random();
					// writeFailed is set on success as well as when retries run out. Either way
					// the loop ends.
					while(!writeFailed) {
						try {
							textWriter = fi.AppendText();
							xmlWriter = new XmlTextWriter(textWriter);
							xmlWriter.Formatting = System.Xml.Formatting.Indented;
							xmlWriter.WriteStartElement("TraceMessage");
							message.WriteXml(xmlWriter);
							xmlWriter.WriteEndElement();
							writeFailed = true;
						} catch (IOException) {
							if (!retryWrite) {
								writeFailed = true;
							} else if ((totalWaitMilliseconds < maxWaitMilliseconds)) {
								// Waits 0 to 39 ms per retry. Retrying stops once the waits add up
								// to 1000 ms. Only IOException is retried.
								int nextRetryMilliseconds = rnd.Next(minWaitMilliseconds);
								Thread.Sleep(nextRetryMilliseconds);
								totalWaitMilliseconds += nextRetryMilliseconds;
							} else {
								writeFailed = true;
							}
						}
					}
				} catch (Exception ex) {
					System.Diagnostics.Trace.WriteLine(String.Format("Error while writing to file [{0}]. Error:\n{1}", fileName, ex));
				} finally {
					if (xmlWriter != null) {
						// Closing the XmlTextWriter also closes the stream beneath it.
						xmlWriter.Close();
						xmlWriter = null;
					}
					if (textWriter != null) {
						textWriter.Close();
						textWriter = null;
					}
				}
			}
		}
		/// <summary>
		/// Rolls over the file by renaming or deleting it
		/// </summary>
		/// <param name="fileName">The file name</param>
		/// <param name="rollMode">Rename it or delete it?</param>
		private void RollOverFile(string fileName, RollOverMode rollMode) {
			FileInfo fi = new FileInfo(fileName);
			if (fi.Exists) {
				try {
					string newFileName;
					switch(rollMode) {
						case RollOverMode.Move:
							// e.g. trace.xml becomes <new guid>_trace.xml in the same directory.
							// Moved files are kept.
							newFileName = String.Format("{0}_{1}", Guid.NewGuid().ToString(), fi.Name);
							newFileName = Path.Combine(fi.DirectoryName, newFileName);
							fi.MoveTo(newFileName);
							break;
						case RollOverMode.Delete:
							fi.Delete();
							break;
					}
				} catch (Exception ex) {
					System.Diagnostics.Trace.WriteLine(String.Format("Exception while rolling over file [{0}]. Error:\n{1}", fileName, ex));
				}
			} else {
				System.Diagnostics.Trace.WriteLine(String.Format("Cannot rollover file [{0}]. Source does not exist", fileName));
			}
		}
		/// <summary>
		/// Inspects whether or not the specified file exists and if it exists, is its size > rollOverSize
		/// </summary>
		/// <param name="fileName">The file to inspect</param>
		/// <param name="rollOverSize">The size to use to trigger a rollover</param>
		/// <returns>True if the file size is > rollOverSize, false otherwise</returns>
		private bool IsRollOverNeeded(string fileName, int rollOverSize) {
			bool retVal = false;
			try {
				if (rollOverSize > 0) {
					FileInfo fi = new FileInfo(fileName);
					if (fi.Exists) {
						// Strictly greater, so a file of exactly rollOverSize bytes is kept.
						if (fi.Length > rollOverSize) {
							retVal = true;
						}
					}
				}
			}  catch (Exception ex) {
				retVal = false;
				System.Diagnostics.Trace.WriteLine(String.Format("Error while trying to determine if file [{0}] needs rollover. Error:\n{1}", fileName, ex));
			}
			return retVal;
		}

	}
}
