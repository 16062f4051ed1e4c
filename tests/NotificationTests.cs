/*
 * Tests the SecuBat notifier: its package file round trip, the whois service client reached
 * through a local proxy, and full runs of the notifier program that find mail addresses for
 * attacked hosts, sign and send notices, and record each notice in the database. Notify writes a
 * package and runs the program, Mails finds the delivered mail files, and Query with the Rows
 * statement reads back what a run recorded. Attack ids are drawn at random between 1000000 and
 * 1999999 so that a run's mails and rows are unlikely to mix with those left by earlier runs in
 * the shared mail folder and database.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using MySqlConnector;
using SecuBat.Notification;
using SecuBat.Notification.Whois.ServiceX;
using Xunit;

namespace SecuBat.Tests
{
	public class NotificationTests
	{
		private static string[] Mails(string text)
		{
			// Delivered mails are files in the mail/new folder under TestHelper.Services; callers
			// search for "attack N " with a trailing space so that one id does not match a longer
			// id beginning with the same digits.
			return Array.FindAll(Directory.GetFiles(Path.Combine(TestHelper.Services, "mail", "new")), f => File.ReadAllText(f).Contains(text));
		}

		private static string Query(string sql, string name)
		{
			// Each row becomes its fields joined by "|" and ended by a newline, with DB nulls as
			// NULL; an empty error text therefore ends a row as "|" then newline.
			using (MySqlConnection connection = new MySqlConnection("Server=127.0.0.1;Port=3307;Database=secubat;User ID=secubat;Password=secubat"))
			{
				connection.Open();
				MySqlCommand command = new MySqlCommand(sql, connection);
				command.Parameters.AddWithValue("@name", name);
				using (MySqlDataReader reader = command.ExecuteReader())
				{
					string rows = "";
					while (reader.Read())
					{
						for (int i = 0; i < reader.FieldCount; i++)
							rows += (reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString()) + (i < reader.FieldCount - 1 ? "|" : "\n");
					}
					return rows;
				}
			}
		}

		[Fact]
		public void PackageRoundTripsThroughItsFileAndBadFilesGiveFileLoadException()
		{
			string file = Path.Combine(TestHelper.NewFolder(), "package.xml");
			NotificationPackage package = new NotificationPackage();
			package.Tasks.Add(new NotificationItem(5, "http://shop.example.com/a", new DateTime(2026, 1, 2, 3, 4, 5)));
			package.SaveToFile(file);
			// Tasks is untyped, so each item has to be cast back.
			NotificationItem read = (NotificationItem) NotificationPackage.FromFile(file).Tasks[0];
			Assert.Equal(5, read.AttackId);
			Assert.Equal("http://shop.example.com/a", read.Url);
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), read.AttackTime);

			File.WriteAllText(file, "not xml");
			// Unreadable content and a missing file fail with the same exception type but
			// different message prefixes.
			Assert.StartsWith("Error while deserializing XML package", Assert.Throws<FileLoadException>(() => NotificationPackage.FromFile(file)).Message);
			Assert.StartsWith("Could not open file", Assert.Throws<FileLoadException>(() => NotificationPackage.FromFile(file + ".missing")).Message);
		}

		[Fact]
		public void WhoIsServiceAnswersAsynchronouslyToo()
		{
			WhoIs whoIs = new WhoIs();
			whoIs.Proxy = new WebProxy("http://127.0.0.1:8089");
			// The synchronous path uses the Begin/End pair; the event-based call follows below.
			Assert.Contains("hostmaster@example.org", whoIs.EndGetWhoIS(whoIs.BeginGetWhoIS("example.org", null, null)));
			string result = null;
			ManualResetEvent done = new ManualResetEvent(false);
			whoIs.GetWhoISCompleted += (sender, e) => { result = e.Result; done.Set(); };
			whoIs.GetWhoISAsync("unknown.example");
			// Waits up to 10 s; on a timeout result stays null and the equality check fails.
			done.WaitOne(10000);
			Assert.Equal("No match for \"UNKNOWN.EXAMPLE\".", result);
		}

		/// <summary>
		/// Runs the notifier in app on a package of urls whose attack ids count up from attack.
		/// </summary>
		private static string Notify(string app, string dir, int attack, params string[] urls)
		{
			// The package file is named after the first attack id, which is also the run name
			// Query looks up. Example: attack 1500000 with three urls gives items with ids
			// 1500000, 1500001 and 1500002.
			string package = "package-" + attack + ".xml";
			string items = "";
			for (int i = 0; i < urls.Length; i++)
				items += "<anyType xsi:type='NotificationItem'><Url>" + urls[i] + "</Url><AttackTime>2026-12-01T10:00:00</AttackTime><AttackId>" + (attack + i) + "</AttackId></anyType>";
			File.WriteAllText(Path.Combine(dir, package), "<NotificationPackage xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><Tasks>" + items + "</Tasks></NotificationPackage>");
			// Runs the notifier in dir with the package name as its only argument and returns what
			// it prints.
			return TestHelper.Run(Path.Combine(app, "SecuBat.Notification.exe"), dir, "", package);
		}

		private const string Rows = "SELECT r.EndTime, n.Host, n.Recipients, n.Success, n.SendTime IS NULL, n.Error FROM ENotification n"
			+ " JOIN ENotificationRun r ON r.ID = n.IDNotificationRun WHERE r.Name = @name ORDER BY n.IDAttack";

		[Fact]
		public void NotifierSendsSignedNoticesAndRecordsThem()
		{
			string dir = TestHelper.NewFolder();
			// The key is generated into the folder the notifier runs in, giving it a key to sign
			// with.
			SharpPrivacyTests.RunIn(dir, "-genk", "1024", "notifierpw", "SecuBat Notifier", "notifier@secubat.example", "", "2030", "1", "1", "true", "true", "1");
			File.WriteAllText(Path.Combine(dir, "broken.xml"), "not xml");
			// A bad package is reported in the program's output instead of stopping the test run.
			Assert.Contains("Error while deserializing XML package from file 'broken.xml'", TestHelper.Run(Path.Combine(TestHelper.Bin, "SecuBat.Notification.exe"), dir, "", "broken.xml"));

			int attack = new Random().Next(1000000, 2000000);
			Notify(TestHelper.Bin, dir, attack, "http://shop.example.com/cart?id=1", "http://www.blog.example.org/post", "http://www.nowhere.example.net/");

			// The first host's two addresses are joined by a semicolon; the second host is
			// recorded under its parent domain with the whois contact; the third finds no address,
			// so it is marked failed and unsent with that error text.
			Assert.Equal("NULL|shop.example.com|owner@shop.example.com;admin@shop.example.com|True|0|\n"
				+ "NULL|example.org|hostmaster@example.org|True|0|\nNULL|example.net||False|1|No mail address found for www.nowhere.example.net\n",
				Query(Rows, "package-" + attack + ".xml"));
			string home = TestHelper.NewFolder();
			// A fresh gpg home with only the notifier's public key checks the signatures on their
			// own.
			SharpPrivacyTests.Gpg(home, "--import", Path.Combine(dir, "pubring.asc"));
			foreach (int id in new[] { attack, attack + 1 })
			{
				string mail = File.ReadAllText(Assert.Single(Mails("attack " + id + " ")));
				// The mail headers are cut off so gpg sees only the signed block.
				File.WriteAllText(Path.Combine(dir, "body.txt"), mail.Substring(mail.IndexOf("-----BEGIN PGP SIGNED MESSAGE")));
				Assert.Contains("Good signature from \"SecuBat Notifier <notifier@secubat.example>\"", SharpPrivacyTests.Gpg(home, "--verify", Path.Combine(dir, "body.txt")));
			}
			Assert.Empty(Mails("attack " + (attack + 2) + " "));
			// The notifier's own trace file shows that DnsQuery traced the whois lookup for the
			// second host.
			Assert.Contains(DormeliaTests.ReadTraceFile(Path.Combine(TestHelper.Bin, "notifier-trace.xml")),
				m => m.Body == "Querying whois services for domain www.blog.example.org." && m.TypeName == "SecuBat.Notification.DnsQuery");
		}

		[Fact]
		public void EitherWhoisServiceAloneFindsTheAddressesAndNeitherFindsNone()
		{
			// Each pass turns one whois service off, and both passes still find the addresses.
			// SendOnlySigned is turned off because the fresh run folder has no key to sign with.
			foreach (string unused in new[] { "UseServiceX", "UseSmartWhoIs" })
			{
				string app = TestHelper.CopyApp("SecuBat.Notification.exe", config => config
					.Replace("key=\"" + unused + "\" value=\"true\"", "key=\"" + unused + "\" value=\"false\"")
					.Replace("\"SendOnlySigned\" value=\"true\"", "\"SendOnlySigned\" value=\"false\""));
				Assert.Contains("sent to owner@shop.example.com;admin@shop.example.com",
					Notify(app, TestHelper.NewFolder(), new Random().Next(1000000, 2000000), "http://shop.example.com/"));
			}
			// Replacing every true value turns off both whois services and every other true
			// setting, so no address can be found.
			string neither = TestHelper.CopyApp("SecuBat.Notification.exe", config => config.Replace("value=\"true\"", "value=\"false\""));
			Assert.Contains("No mail address found for shop.example.com",
				Notify(neither, TestHelper.NewFolder(), new Random().Next(1000000, 2000000), "http://shop.example.com/"));
		}

		[Fact]
		public void UnsignedNoticeIsSentOnlyWhenSendOnlySignedIsOff()
		{
			int attack = new Random().Next(1000000, 2000000);
			foreach (string sendOnlySigned in new[] { "true", "false" })
			{
				string app = TestHelper.CopyApp("SecuBat.Notification.exe", config => config
					.Replace("\"SendOnlySigned\" value=\"true\"", "\"SendOnlySigned\" value=\"" + sendOnlySigned + "\""));
				// The two passes use neighbouring attack ids, so each run is stored under its own
				// package name.
				string output = Notify(app, TestHelper.NewFolder(), sendOnlySigned == "true" ? attack : attack + 1, "http://www.blog.example.org/");
				Assert.Equal(sendOnlySigned == "false", output.Contains("sent to hostmaster@example.org"));
			}
			// With SendOnlySigned on, the unsigned notice is recorded as failed and unsent; with
			// it off, the notice is sent and recorded as a success.
			Assert.Equal("NULL|example.org|hostmaster@example.org|False|1|The notice could not be signed and so was not sent\n", Query(Rows, "package-" + attack + ".xml"));
			Assert.Equal("NULL|example.org|hostmaster@example.org|True|0|\n", Query(Rows, "package-" + (attack + 1) + ".xml"));
			Assert.Empty(Mails("attack " + attack + " "));
			// The notice sent without a key carries no PGP block.
			Assert.DoesNotContain("BEGIN PGP", File.ReadAllText(Assert.Single(Mails("attack " + (attack + 1) + " "))));
		}
	}
}
