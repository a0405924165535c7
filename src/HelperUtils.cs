using System.Collections.Generic;
using System.Net;

namespace ProxyHelperManaged
{
	public static class HelperUtils
	{
		private static readonly char[] RDNSpecialCharacters = { ',', '+', '=', '<', '>', '#', ';', '"', '\r', '\n' };

		/// <summary>
		/// Quotes a value for an X.500 name string (XCN_CERT_X500_NAME_STR) when it holds a
		/// special character or starts or ends with a space; inner quotes are doubled.
		/// </summary>
		public static string EscapeRDNValue(string Value)
		{
			if (Value.IndexOfAny(RDNSpecialCharacters) >= 0 || Value.StartsWith(" ") || Value.EndsWith(" "))
			{
				return "\"" + Value.Replace("\"", "\"\"") + "\"";
			}
			return Value;
		}

		public static string GetMachineFQDN()
		{
			return Dns.GetHostEntry(Dns.GetHostName()).HostName;
		}
	}

	public static class UtilExt
	{
		/// <summary>
		/// { 443, 8443 } becomes "443,8443"; an empty list becomes "".
		/// </summary>
		public static string ToCommaDelimitedString(this List<long> Values)
		{
			return string.Join(",", Values);
		}
	}
}
