using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using SecuBat.Logging;
using SecuBat.Logging.Interface;
using Dormelia.Diagnostics;

namespace SecuBat.Notification
{
	/// <summary>
	/// Sends a signed notice for each item of a notification package to the addresses whois gives
	/// for its page's host, and records the run and each notice in the database.
	/// Usage: SecuBat.Notification.exe &lt;package file&gt;
	/// </summary>
	public class Notifier
	{
		public static int Main(string[] args)
		{
			LogManager.SetSink(new TraceLogSink());
			NotificationPackage package;
			try
			{
				package = NotificationPackage.FromFile(args[0]);
			}
			catch (FileLoadException e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
			NameValueCollection settings = ConfigurationSettings.AppSettings;
			int runId = NotificationDbManager.NewNotificationRun(Path.GetFileName(args[0]), DateTime.Now, DateTime.MinValue);
			foreach (NotificationItem item in package.Tasks)
			{
				string host = new Uri(item.Url).Host;
				string domain;
				ArrayList addresses = DnsQuery.GetMailadresses(host, Boolean.Parse(settings["UseServiceX"]),
					Boolean.Parse(settings["UseSmartWhoIs"]), out domain);
				string recipients = String.Join(";", (string[]) addresses.ToArray(typeof(string)));
				bool success = false;
				DateTime sendTime = DateTime.MinValue;
				string error = "";
				if (addresses.Count == 0)
				{
					error = "No mail address found for " + host;
				}
				else
				{
					try
					{
						success = new SignedMail(recipients, "Security notice for " + host,
							"A security scan found the attack " + item.AttackId + " on the page " + item.Url
							+ " at " + item.AttackTime + ".", settings["PgpUserId"], settings["PgpPassphrase"])
							.SignAndSend(Boolean.Parse(settings["SendOnlySigned"]));
						if (success)
							sendTime = DateTime.Now;
						else
							error = "The notice could not be signed and so was not sent";
					}
					catch (Exception e)
					{
						error = e.Message;
						LogManager.Write(TraceLevel.Error, e, "Notification");
					}
				}
				NotificationDbManager.NewNotification(runId, item.AttackId, domain, item.Url, recipients, success, sendTime, error);
				Console.WriteLine(item.Url + ": " + (success ? "sent to " + recipients : error));
			}
			return 0;
		}
	}

	/// <summary>
	/// Hands LogManager's messages on to TraceAgent, two stack frames up, so the trace names the
	/// class that called LogManager.
	/// </summary>
	public class TraceLogSink : ILogSink
	{
		public void WriteLogMessage(TraceLevel level, string message, string category)
		{
			TraceAgent.Write(message, level, category, null, 2);
		}

		public void WriteLogMessage(TraceLevel level, Exception ex, string category)
		{
			TraceAgent.Write(ex.ToString(), level, category, null, 2);
		}
	}
}
