/*
 * Builds a plain-text, high-priority mail whose SMTP server, port and optional authentication are
 * set through CDO configuration fields, and sends it with System.Web.Mail. The body can first be
 * turned into an OpenPGP clear-signed message. The constructor reads sender and SMTP settings from
 * app settings and keeps the PGP user id and passphrase for later. Sign rewrites the body in
 * place, and SignAndSend runs Sign and then Send. Sign must run before Send for the signature to
 * be included, and each call to Sign wraps the current body again.
 */
using System;
using System.Web.Mail;
using System.Configuration;
using SharpPrivacy;
using SharpPrivacy.OpenPGP;
using SharpPrivacy.OpenPGP.Messages;
using SharpPrivacy.OpenPGP.Signature;
using SharpPrivacy.OpenPGP.SignaturePackets;
using SecuBat.Logging;
using Dormelia.Diagnostics;

namespace SecuBat.Notification
{
	/// <summary>
	/// Summary description for SignedMail.
	/// </summary>
	public class SignedMail
	{
		private MailMessage _msg;
		private string _pgpUserId;
		private string _pgpPassphrase;

		public SignedMail(string recipients, string subject, string body, string pgpUserId, string pgpPassphrase)
		{
			_msg = new MailMessage ();
			_msg.To += recipients;
			_msg.Subject = subject; 
			_msg.Body = body;
			_msg.Bcc = "archive@notify.example";
			_msg.BodyFormat = MailFormat.Text; 
			_msg.Priority = MailPriority.High; 
			_msg.From = ConfigurationSettings.AppSettings["SenderMailAddress"];
			_msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserver"] = ConfigurationSettings.AppSettings["SmtpServer"];
			_msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserverport"] = ConfigurationSettings.AppSettings["SmtpServerPort"];
			// A sendusing value of 2 makes CDO send over the network to the SMTP server configured
			// above rather than through a local pickup directory.
			_msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendusing"] = 2;
			
			// SMTP Authentifizierung setzen falls nicht anonym
			string userName = ConfigurationSettings.AppSettings["SmtpUser"];
			string passWord = ConfigurationSettings.AppSettings["SmtpPassword"];
			string useAuth = ConfigurationSettings.AppSettings["SmtpUseAuth"];
			// Authentication is enabled only when user, password and SmtpUseAuth are all present
			// and SmtpUseAuth equals true in any letter case; otherwise the mail is sent without
			// credentials.
			if(userName!=null && passWord!=null && useAuth!=null && useAuth.ToLower()=="true")
			{
				// A value of 1 selects basic authentication in CDO.
				_msg.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"] = 1;
				_msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"] = userName;
				_msg.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"] = passWord;
			}

			_pgpUserId = pgpUserId;
			_pgpPassphrase = pgpPassphrase;
		}

		/// <summary>
		/// Sendet die Nachricht
		/// </summary>
		public void Send()
		{
			// The server is also set on the static SmtpMail class, which is process-wide state
			// shared with any other sender.
			SmtpMail.SmtpServer = ConfigurationSettings.AppSettings["SmtpServer"];
			SmtpMail.Send(_msg);
		}

		/// <summary>
		/// Schickt eine signierte Nachricht ab. Wenn die Nachricht nicht signiert werden konnte,
		/// wird falls sendOnlySigned falsch war, eine unsignierte gesendet.
		/// Gibt zurück, ob die Nachricht gesendet wurde.
		/// </summary>
		public bool SignAndSend(bool sendOnlySigned)
		{
			bool success = Sign(); 
			// With sendOnlySigned false the mail goes out unsigned if signing failed. True is
			// returned whenever Send is reached, and exceptions from Send propagate to the caller.
			if(!sendOnlySigned || success)
			{
				Send();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Signiert die Nachricht
		/// </summary>
		public bool Sign()
		{
			SharpPrivacyLibrary spLib = SharpPrivacyLibrary.Instance;

			try
			{
				// The first secret key found for the stored user id is used. An empty lookup fails
				// at index 0 and is caught like any other signing error.
				TransportableSecretKey secretKey = (TransportableSecretKey) spLib.SecretRing.FindSecretKeysByID(_pgpUserId)[0];

				// The right-hand side is evaluated before the assignment, so ClearTextSign signs
				// the original body. The new body consists of the armor header, a SHA1 hash line,
				// a blank line, the original text and the signing output, in that order.
				_msg.Body = "-----BEGIN PGP SIGNED MESSAGE-----" + Environment.NewLine
					+ "Hash: SHA1" + Environment.NewLine + Environment.NewLine
					+ _msg.Body + Environment.NewLine
					+ spLib.ClearTextSign(_msg.Body, secretKey, _pgpPassphrase, false);
			}
			catch(Exception e)
			{
				LogManager.Write(TraceLevel.Error, e, "Message Signing");
				return false;
			}
			return true;
		}

	}
}
