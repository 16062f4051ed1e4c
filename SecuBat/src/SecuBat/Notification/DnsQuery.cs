/*
 * Collects contact e-mail addresses for a domain. It pulls whois text from a SOAP whois service,
 * from an HTML form posted over HTTP, or from both, and scrapes addresses out of that text with a
 * shared regular expression. GetMailadresses is the public entry point. It calls ExecuteQueries,
 * which picks the sources from two flags, merges their results without duplicates and drops one
 * blacklisted address. If nothing is found, the domain is shortened one label at a time and
 * queried again. Errors in either source are logged and become empty results instead of
 * exceptions, so a failing source only shortens the list.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Data;
using System.Web;
using System.Collections;
using System.Configuration;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

using SecuBat.Logging;
using Dormelia.Diagnostics;
using SecuBat.Notification.Whois;

namespace SecuBat.Notification
{
	/// <summary>
	/// Summary description for DnsQuery.
	/// </summary>
	public class DnsQuery
	{
		/// <summary>
		/// Geht von der übergebenen Addresse hoch bis die ersten Mailadressen gefunden werden
		/// </summary>
		public static ArrayList GetMailadresses(string domain, bool useServiceX, bool useSmartWhoIs, out string lastCheckedDomain)
		{

            LogManager.Write(TraceLevel.Verbose, "Querying whois services for domain " + domain + ".", "WhoIs");

			// The full domain is tried first, and the loop below runs only when it yields no
			// addresses.
			ArrayList mailadresses = ExecuteQueries(domain, useServiceX, useSmartWhoIs);

			// Domain reduzieren (www.host.example -> host.example)
			while(mailadresses.Count<1 && domain.Split('.').Length>2)
			{
				// Each pass strips the leftmost label while more than two labels remain. For
				// example, a.b.host.example is tried as b.host.example and then host.example, and
				// the loop stops there because host.example splits into two parts.
				int index = domain.IndexOf('.');
				if(index<domain.Length-1)
				{
					domain = domain.Substring(index+1);
                    LogManager.Write(TraceLevel.Verbose, "Querying whois services for domain " + domain + ".", "WhoIs");
					mailadresses = ExecuteQueries(domain, useServiceX, useSmartWhoIs);
				}
			}
			// Reports the domain whose query produced the result, or the shortest one tried if
			// none did, so callers know which level answered.
			lastCheckedDomain = domain; 
			return mailadresses;
		}

		/// <summary>
		/// With both flags set, web service addresses come first and form-query addresses are
		/// appended only if not already present. With neither flag set the result is an empty list,
		/// and the blacklist filter runs in every case.
		/// </summary>
		private static ArrayList ExecuteQueries(string domain, bool useServiceX, bool useSmartWhoIs)
		{
			ArrayList mailadresses=new ArrayList();
			if(useServiceX && useSmartWhoIs)
			{
				mailadresses = QueryServiceX(domain);
					 
				ArrayList mailadresses2 = QuerySmartWhois(domain);
				foreach(string s in mailadresses2)
				{
					if(!mailadresses.Contains(s))
						mailadresses.Add(s); 
				}
			}
			else if(useServiceX)
			{
				mailadresses = QueryServiceX(domain);
			}
			else if(useSmartWhoIs)
			{
				mailadresses = QuerySmartWhois(domain);
			}

			FilterAddresses(mailadresses);

			return mailadresses;
		}

		/// <summary>
		/// Edits the list in place. ArrayList.Remove drops only the first match, which suffices
		/// because both sources return lists that are already deduplicated and lower-cased.
		/// </summary>
		private static void FilterAddresses(ArrayList list)
		{
			// Entferne name-space.com (whois-server-error)
			string blacklisted = "info@name-space.com";
                        
			if(list.Contains(blacklisted))
			{
				list.Remove(blacklisted);
			}
		}

		#region Whois with Web Services
		/// <summary>
		/// Benutzt GetWhoIS von wohin auch immer. Siehe www.webservicex.net 
		/// </summary>
        private static ArrayList QueryServiceX(string domain)
		{
			try
			{
				// A new SOAP proxy is created on each call, and any network or SOAP fault from
				// GetWhoIS is logged by the catch below as an empty list.
				Whois.ServiceX.WhoIs whoIsManager = new Whois.ServiceX.WhoIs ();
				string text = whoIsManager.GetWhoIS(domain);

				return ExtractMailAddresses(text);
			}
			catch(Exception e)
			{
				LogManager.Write(TraceLevel.Error, e, "DNS Service X Query");
				return new ArrayList();
			}
		
		}

		#endregion

		#region Post SmartWhois Form

		private static ArrayList QuerySmartWhois(string domain)
		{
			// PostForm returns an empty string on any error, and extracting from an empty string
			// gives an empty list.
			NameValueCollection post = new NameValueCollection();
			post.Add("pageid", "swhois");
			post.Add("whois", domain);
			string text = PostForm("http://name.space.xs2.net/cgi-bin/whois.pl", post);

			return ExtractMailAddresses(text);
		}

		private static ArrayList ExtractMailAddresses(string flowText)
		{
			Regex mailRx = EmailAddressRegex.TheRegex;
			MatchCollection all = mailRx.Matches(flowText);

			ArrayList mailaddresses = new ArrayList(all.Count);

			// Store addresses
			string address; 
			foreach(Match m in all)
			{
				address = m.Value.Replace("\t", "").Replace("\n", "").Trim().ToLower();
				if(!mailaddresses.Contains(address))
					mailaddresses.Add(address);
			}
			return mailaddresses; 
		}

		/// <summary>
		/// Joins the parameters as key=value pairs separated by '&amp;', for example
		/// pageid=swhois&amp;whois=host.example, with values but not keys URL-encoded.
		/// </summary>
		private static string PostForm(string actionAddress, NameValueCollection parameters)
		{
			string text="";
			try
			{
				// Parameter in String verwandeln
				string parBuffer="";
				foreach(string key in parameters.Keys)
				{
					if(parBuffer.Length>0)
						parBuffer += "&";
					parBuffer += key + "=" + HttpUtility.UrlEncode(parameters[key]); 
				}
				
				// Erstelle HttpWebRequest und poste Parameter dorthin
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(actionAddress);  
					request.Method = "POST";  
					request.ContentType = "application/x-www-form-urlencoded";
				
				// The body is encoded as Windows-1252, and ContentLength is set from that byte
				// count, which must equal the number of bytes written to the request stream.
				byte[] req = Encoding.GetEncoding(1252).GetBytes(parBuffer);
					request.ContentLength=req.Length;
					// The timeout comes from the WebRequestTimeout app setting in milliseconds. A
					// missing or non-numeric value makes int.Parse throw, which is caught below
					// and yields an empty string.
					request.Timeout = int.Parse(ConfigurationSettings.AppSettings["WebRequestTimeout"]);
					request.Credentials = CredentialCache.DefaultCredentials;

				using(Stream stream = request.GetRequestStream())
				{
					stream.Write(req,0,req.Length);
				}
			
				// Hole Antwort 
				using(HttpWebResponse response = (HttpWebResponse) request.GetResponse())
				{
					// The response is decoded as Windows-1252 whatever charset the server
					// declares.
					Encoding enc = Encoding.GetEncoding(1252);
					using(StreamReader loResponseStream = new StreamReader(response.GetResponseStream(),enc))
					{
						text = loResponseStream.ReadToEnd();
					}
				}

			}
			catch(Exception e)
			{
				LogManager.Write(TraceLevel.Error, e, "DNS Query Form Posting");
			}

			
			return text;
		}

		#endregion
		
	}
}
