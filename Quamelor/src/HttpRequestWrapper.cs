/*
 * Captures an HTTP request (method, URL, headers, body bytes, form and query fields) in plain
 * fields that the BinaryFormatter can serialize and rebuild elsewhere. It is built from a live
 * HttpRequest by copying each collection, or from explicit parts. Serialize and Deserialize go
 * through GetObjectData and the SerializationInfo constructor, which must use the same key names.
 * Each construction path wraps the body in a read-only MemoryStream for InputStream. Accept types,
 * languages and content length are derived lazily from the headers and are not serialized.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Quamelor
{
	/// <summary>
	/// supports HTTPRequests in the boostrap
	/// </summary>
	[Serializable]
	public class HttpRequestWrapper : ISerializable
	{
		NameValueCollection _form;
		NameValueCollection _queryString;
		NameValueCollection _headers;
		string _httpMethod;
		Stream _inputStream;
		byte[] _content;
		/// <summary>
		/// -1 marks a content length not yet read from the headers; ContentLength fills it on first
		/// access.
		/// </summary>
		int _contentLength = -1;
		string[] _acceptTypes = null;
		
		Uri _url;
		string _rawUrl;
		HttpRequest _request = null;

		string[] _userLanguages = null;
		
		/// <summary>
		/// rawUrl must be an absolute URI, since the Uri constructor throws on a relative one.
		/// content must not be null, because it backs the input stream.
		/// </summary>
		public HttpRequestWrapper(string method, string rawUrl, NameValueCollection headers, NameValueCollection queryString, byte[] content, NameValueCollection form)
		{
			_httpMethod = method;
			_url = new Uri(rawUrl);
			_rawUrl = rawUrl;
			_headers = headers;
			
			_content = content;
			_inputStream = new MemoryStream(_content, false);

			_form = form;
			_queryString = queryString;
		}

		public HttpRequestWrapper(HttpRequest request)
		{
			_httpMethod = request.HttpMethod;
			_url = request.Url;
			_rawUrl = request.RawUrl;
			_headers = Copy(request.Headers);

			// The array is sized to the input stream's length and filled from it, so the whole
			// body is buffered and the snapshot no longer needs the live request.
			_content = new byte[request.InputStream.Length];
			request.InputStream.Read(_content, 0, _content.Length);
			
			_inputStream = new MemoryStream(_content, false);

			_form = Copy(request.Form);
			_queryString = Copy(request.QueryString);
		}

		/// <summary>
		/// Copies a request collection into a plain one: Mono's request collections are not serializable.
		/// </summary>
		private static NameValueCollection Copy(NameValueCollection source)
		{
			// Keys match case-insensitively, so Headers["content-length"] finds Content-Length.
			// Indexing by key joins a multi-valued field with commas, so each key ends up with one
			// combined value.
			NameValueCollection copy = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			foreach (string key in source.AllKeys)
			{
				copy.Add(key, source[key]);
			}
			return copy;
		}

		#region ISerializeable Members

		public HttpRequestWrapper (SerializationInfo info, StreamingContext context)
		{
			// Keys read here must match those written in GetObjectData. Lazily computed fields are
			// not stored, so they start unset again.
			_httpMethod = info.GetString("Method");
			_url = (Uri)info.GetValue("Url", typeof(Uri));
			_rawUrl = info.GetString("RawUrl");
			_headers = (NameValueCollection)info.GetValue("Headers", typeof(NameValueCollection));

			_content = (byte[])info.GetValue("Content", typeof(byte[]));
			_inputStream = new MemoryStream(_content, false);

			_form = (NameValueCollection)info.GetValue("Form", typeof(NameValueCollection));
			_queryString = (NameValueCollection)info.GetValue("Query", typeof(NameValueCollection));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Method", _httpMethod);
			info.AddValue("Url", _url);
			info.AddValue("RawUrl", _rawUrl);
			info.AddValue("Headers", _headers);

			info.AddValue("Content", _content);

			info.AddValue("Form", _form);
			info.AddValue("Query", _queryString);
		}
		#endregion
		
		public byte[] Serialize()
		{
			BinaryFormatter bf;
			MemoryStream ms;
			
			bf = new BinaryFormatter();
			ms = new MemoryStream();
			
			bf.Serialize(ms, this);

			return ms.ToArray();
		}

		public static HttpRequestWrapper Deserialize(byte[] data)
		{
			MemoryStream ms;
			BinaryFormatter bf;
			HttpRequestWrapper dps;

			bf = new BinaryFormatter();
			ms = new MemoryStream(data);

			dps = (HttpRequestWrapper)bf.Deserialize(ms);

			return dps;
		}
		/// <summary>
		/// Splits a comma-separated header and drops the ;-parameters, so "en-US,en;q=0.8" gives
		/// ["en-US","en"]. A missing header yields null, which the lazy callers do not cache, so
		/// the lookup repeats on each call.
		/// </summary>
		private string[] splitHeader(string header)
		{
			string full;
			string[] languages;
			int i;
			
			full = _headers[header];
			if (full != null)
			{
				languages = full.Split(',');
				for (i = 0; i < languages.Length; i++)
				{
					languages[i] = languages[i].Split(';')[0].Trim();
				}

				return languages;
			}
			return null;
		}

		public Uri Url
		{
			get { return _url; }
		}
		
		public string RawUrl
		{
			get { return _rawUrl; } 
		}

		public string[] UserLanguages
		{
			get
			{
				if (_userLanguages == null)
				{
					_userLanguages = splitHeader("Accept-Language");
				}
				return _userLanguages;
			}
		}
						
		public string this[string key] 
		{ 
			get 
			{
				string var;

				// The query string wins over the form: with ?id=1 and a posted id=2 this returns
				// "1". It returns null when neither has the key.
				var = _queryString[key];
				if (var == null)
					var = _form[key];
				
				return var;
			}
		}

		public NameValueCollection Form
		{
			get { return _form; }
		}

		public NameValueCollection QueryString
		{
			get { return _queryString; }
		}

		public NameValueCollection Headers
		{
			get { return _headers; }
		}

		public int ContentLength
		{
			get
			{
				// Get the content length from the header if we don't already have it
				if (_contentLength == -1)
				{
					// A missing header makes int.Parse throw on null, and a non-numeric one throws
					// a format error. Both are swallowed, which leaves -1 and a retry on the next
					// access.
					try
					{
						_contentLength = int.Parse(_headers["Content-Length"]);
					}
					catch
					{}
				}
				return _contentLength;
			}
		}
		
		public string[] AcceptTypes
		{
			get
			{
				if (_acceptTypes == null)
				{
					_acceptTypes = splitHeader("Accept");
				}
				return _acceptTypes;
			}
		}


		public string HttpMethod
		{
			get { return _httpMethod; }
		}

		public Stream InputStream
		{
			get { return _inputStream; }
		}
	}
}
