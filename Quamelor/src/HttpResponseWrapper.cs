/*
 * Presents one response API in two modes. When it wraps a live HttpResponse, every member passes
 * straight through to it. When built with no arguments it buffers instead: text goes through a
 * StreamWriter into a MemoryStream, and status, content type and headers are kept in fields. A
 * buffered response can be binary-serialized, deserialized and then replayed onto a real
 * HttpResponse with WriteResponse.
 */
using System;
using System.Web;
using System.IO;
using System.Security.Policy;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Quamelor
{
	/// <summary>
	/// This class provides methods to generate an HTTP Response
	/// </summary>
	[Serializable]
	public class HttpResponseWrapper : ISerializable 
	{
		string contentType = "text/html";
		string content = null;
		int statusCode = 200;
		string statusDescription = "OK";
		
		/// <summary>
		/// Extra headers collected in buffered mode; WriteResponse adds them to the live response.
		/// </summary>
		NameValueCollection additionalHeaders = new NameValueCollection();
		HttpResponse response = null;

		MemoryStream outputStream = null;
		StreamWriter writer = null;

	
		#region ISerializeable Members

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("ContentType", contentType);
			info.AddValue("StatusCode", statusCode);
			info.AddValue("StatusDescription", statusDescription);
			info.AddValue("AdditionalHeaders", additionalHeaders);
			// The writer is flushed first so that text still held in its buffer reaches the byte
			// array.
			FlushWriter();
			info.AddValue("Content", outputStream.ToArray());
		}

		protected HttpResponseWrapper (SerializationInfo info, StreamingContext context)
		{
			contentType = info.GetString("ContentType");
			statusCode = info.GetInt32("StatusCode");
			statusDescription = info.GetString("StatusDescription");
			additionalHeaders = (NameValueCollection)info.GetValue("AdditionalHeaders", typeof(NameValueCollection));
			// No writer is rebuilt here. FlushWriter skips a null writer, so WriteResponse and
			// another GetObjectData still work on the restored bytes.
			outputStream = new MemoryStream((byte[])info.GetValue("Content", typeof(byte[])), true);
		}
		#endregion
	
		public HttpResponseWrapper(HttpResponse response)
		{
			this.response = response;
		}

		public HttpResponseWrapper ()
		{
			outputStream = new MemoryStream();
			writer = new StreamWriter(outputStream);
		}

		public void Write(string output)
		{
			if (response != null)
			{
				response.Write(output);
			}
			else
			{
				writer.Write(output);
			}
		}

		public void Write(object output)
		{
			if (response != null)
			{
				response.Write(output);
			}
			else
			{
				writer.Write(output);
			}			
		}

		public string ContentType 
		{ 
			get 
			{ 
				if (response != null)
				{
					return response.ContentType;
				}
				return contentType; 
			}
			set 
			{
				if (response != null)
				{
					response.ContentType = value;
				}
				else
				{
					contentType = value;
				}
			} 
		}

		public int StatusCode
		{ 
			get 
			{
				if (response != null)
				{
					return response.StatusCode;
				}
				return statusCode ; 
			} 
			set
			{
				if (response != null)
				{
					response.StatusCode = value;
				}
				else
				{
					statusCode = value ;
				}
			} 
		}

		public string StatusDescription
		{ 
			get
			{ 
				if (response != null)
				{
					return response.StatusDescription;
				}
				return statusDescription; 
			}
			set 
			{
				if (response != null)
				{
					response.StatusDescription = value;
				}
				else
				{
					statusDescription = value ;
				}
			} 
		}

		public Stream OutputStream 
		{ 
			get 
			{
				if (response != null)
				{
					return response.OutputStream;
				}
				return outputStream;
			} 
		}

		public void AddHeader(string name, string value)
		{
			if (response != null)
			{
				response.AddHeader(name, value);
			}
			else
			{
				additionalHeaders.Add(name, value);
			}
		}
		
		public void BinaryWrite(byte[] buffer)
		{
			if (response != null)
			{
				response.BinaryWrite(buffer);
			}
			else if (buffer != null)
			{
				// Flushing pending text first keeps output in call order: Write("a") followed by
				// BinaryWrite of a buffer leaves "a" before those bytes.
				writer.Flush();
				outputStream.Write(buffer, 0, buffer.Length);
			}
		}

		public void End()
		{
			if (response != null)
			{
				response.End();
			}
			else
			{
				// Closing the writer flushes it. The MemoryStream's bytes stay readable through
				// ToArray after the stream is closed.
				writer.Close();
			}			
		}

		public static HttpResponseWrapper Deserialize(byte[] data)
		{
			BinaryFormatter bf;
			MemoryStream ms;
			HttpResponseWrapper dps;

			bf = new BinaryFormatter();
			ms = new MemoryStream(data);
			dps = (HttpResponseWrapper)bf.Deserialize(ms);

			return dps;
		}

		public byte[] Serialize()
		{
			MemoryStream ms;
			BinaryFormatter bf;

			ms = new MemoryStream();
			bf = new BinaryFormatter();

			bf.Serialize(ms, this);

			return ms.ToArray();
		}

		public void WriteResponse(HttpResponse response)
		{
			// Replays the buffered state onto a live response: content type, status, extra headers
			// and description first, then the whole body in one BinaryWrite.
			response.ContentType = contentType;
			response.StatusCode = statusCode;
			foreach (string key in additionalHeaders.AllKeys)
			{
				response.AddHeader(key, additionalHeaders[key]);
			}
			response.StatusDescription = statusDescription;

			FlushWriter();
			response.BinaryWrite(outputStream.ToArray());
		}

		private void FlushWriter()
		{
			// After End closes the writer, its BaseStream reads as null. This check keeps a flush
			// off the closed writer, which would throw.
			if (writer != null && writer.BaseStream != null)
			{
				writer.Flush();
			}
		}
	}
}
