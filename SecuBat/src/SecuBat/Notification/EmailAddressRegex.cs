using System;
using System.Text.RegularExpressions;

namespace SecuBat.Notification
{
	/// <summary>
	/// The mail address pattern DnsQuery finds addresses in whois texts with.
	/// </summary>
	public class EmailAddressRegex
	{
		public static readonly Regex TheRegex = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}");
	}
}
