using System;
using System.Net;

namespace GalriVio
{
	/// <summary>
	/// URL helpers: resolving the links of a document against its URL, and form encoding.
	/// </summary>
	public class HttpUtility
	{
		/// <summary>
		/// Resolves a link (absolute, "Page.cs?a=1" or "?a=1") against the URL of the document that holds it.
		/// </summary>
		public static Uri GetUri(Uri baseUrl, string url)
		{
			return new Uri(baseUrl, url);
		}

		public static string UrlEncode(string s)
		{
			return WebUtility.UrlEncode(s);
		}

		public static string UrlDecode(string s)
		{
			return WebUtility.UrlDecode(s);
		}
	}
}
