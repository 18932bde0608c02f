/*
 * Fetches server documents over HTTP for a Windows Forms client, caches successful responses, and
 * turns them into on-screen documents. Get and Post are the entry points. Each shows the loading
 * form and tears down the current document or server form, then calls ExecuteGet or ExecutePost,
 * reads the body with ReadBody, and hands a CachedResponse to ProcessResponse. Requests complete
 * through ResponseCallback, which fills a RequestState that the caller polls every 100 ms while
 * pumping UI events, under a two-minute deadline. ProcessResponse builds documents from XML via
 * parseDoc, splits multipart replies into cache entries, and shows an ErrorDocument for other
 * content types.
 */
using System;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.Net;

using System.IO;
using System.Threading;
using System.Collections.Specialized;

namespace GalriVio
{
	public class DocumentFactory
	{
		/// <summary>
		/// Sentinel loading message: when ExecuteGet receives it, the loading form is not started,
		/// which is how GetBitmap fetches images silently.
		/// </summary>
		const string hideLoading = "<HIDE>";
		/// <summary>
		/// Deadline in milliseconds (120 * 1000 = two minutes), added to Environment.TickCount by
		/// both request loops.
		/// </summary>
		const int TIMEOUT = 120 * 1000;
		/// <summary>
		/// Created lazily by the first ExecuteGet; Post and ShowLastForm use it without that check
		/// and assume it already exists.
		/// </summary>
		public static LoadingForm loadingForm = null;

		/// <summary>
		/// Buffers the whole body in memory. With a known ContentLength it never asks for more than
		/// remains, e.g. 10000 bytes are read as 4096, 4096, then 1808. With ContentLength -1 it
		/// reads until Read returns 0. A read of 0 also ends a known-length body early, returning
		/// fewer bytes than declared.
		/// </summary>
		public static byte[] ReadBody(HttpWebResponse response)
		{
			// Get the response stream.
			Stream streamResponse = response.GetResponseStream();
			
			long expected = response.ContentLength;
			MemoryStream body = new MemoryStream();
			byte[] buffer = new Byte[4096];
			
			// Read the stream.
			while (expected < 0 || body.Length < expected)
			{
				int toRead = buffer.Length;
				if (expected >= 0 && expected - body.Length < toRead)
				{
					toRead = (int)(expected - body.Length);
				}
				int read = streamResponse.Read(buffer, 0, toRead);
				if (read <= 0) break;
				body.Write(buffer, 0, read);
				// Pumps UI messages between chunks so the form keeps repainting during long
				// downloads.
				Application.DoEvents();
			}

			return body.ToArray();
		}

		/// <summary>
		/// Returns false only for a null response and true otherwise, including after an XML parse
		/// error or an ErrorDocument. A true result tells Get to close whatever was showing before.
		/// </summary>
		private static bool ProcessResponse(Uri prevUrl, Uri url, CachedResponse response, bool wasPost, bool force)
		{
			bool showLastForm = true;

			if (response == null)
			{
				return false;
			}

			// Only an exact "text/xml" value takes this branch; a content type carrying parameters
			// such as a charset does not match.
			if (response.ContentType == "text/xml")
			{
				XmlDocument doc = new XmlDocument();
				string xmlString = Encoding.UTF8.GetString(response.Body, 0, response.Body.Length);
				try
				{
					doc.LoadXml(xmlString);
					parseDoc(doc.DocumentElement, prevUrl, url, force);
				}
				catch (Exception ee)
				{
					MessageBox.Show("There was an error parsing the document (" + ee.ToString().Replace("\n", "") + ").  Please try again.", "GalriVio");
					// The unparsable entry is dropped so the retry does not hit the cache, then
					// the previous URL is loaded again.
					Cache.Remove(url);
					Get(null, prevUrl, null, false, null);
				}
			}
			else if (response.ContentType.StartsWith("multipart/mixed"))
			{
				// Multiple documents in a single response

				// Extract the boundary out of the headers
				string headers = response.ContentType;
				// Skips "boundary=" plus one more character and drops the header's last character,
				// which fits a quoted value. For example, multipart/mixed; boundary="XYZ" yields
				// XYZ.
				string boundary = headers.Substring(headers.IndexOf("boundary=") + 10, headers.Length - 1 - headers.IndexOf("boundary=") - 10);

				// Parse the response
				string str = Encoding.UTF8.GetString(response.Body, 0, response.Body.Length);
				// Parsing assumes the body begins with the boundary text, so the first part starts
				// right after it.
				int start = boundary.Length;
				CachedResponse firstResponse = null;
				while (true)
				{
					// Extract the document
					int end = str.IndexOf(boundary, start);
					if (end < 0) end = str.Length;
					string doc = str.Substring(start, end - start);

					// Extract and process the header information
					string rhead = doc.Substring(0, doc.IndexOf("\r\n\r\n") + 2);
					// 13 is the length of "content-type:"; the value runs from there to the end of
					// that header line.
					int x = rhead.ToLower().IndexOf("content-type:") + 13;
					string rct = rhead.Substring(x, rhead.IndexOf("\r\n", x) - x);

					// See if the document has a URL embedded in it
					Uri docUrl = null;
					// A part may carry a "url:" header whose value is resolved against the request
					// URL to give the part its own cache key.
					if (rhead.ToLower().IndexOf("url:") >= 0)
					{
						x = rhead.ToLower().IndexOf("url:") + 4;
						string urlstr = rhead.Substring(x, rhead.IndexOf("\r\n", x) - x);
						docUrl = HttpUtility.GetUri(url, urlstr);
					}

					// Extract the rest of the document and create the response object
					doc = doc.Substring(doc.IndexOf("\r\n\r\n") + 4);
					// Parts with their own URL are stored as status 200; parts without one inherit
					// the outer status.
					CachedResponse r = new CachedResponse(((docUrl != null) ? 200 : response.StatusCode), response.StatusDescription, rct, Encoding.UTF8.GetBytes(doc));

					// Process the document appropriately
					if (firstResponse == null)
					{
						firstResponse = r;
						// The first part stands for the requested URL itself, cached only for a
						// sub-300 status from a GET.
						if ((response.StatusCode < 300) && !wasPost)
						{
							Cache.Add(url, r);
						}
					}
					else
					{
						// Later parts are stored under their embedded URL, so a later Get of that
						// URL is served by Cache.Get without a request.
						Cache.Add(docUrl, r);
					}

					// See if we there are more documents here
					if (str.IndexOf(boundary, start) < 0) break;
					// Moves past the boundary just used; the loop above stops once no further
					// boundary follows.
					start = str.IndexOf(boundary, start) + boundary.Length;
				}

				// Process the first document
				return ProcessResponse(prevUrl, url, firstResponse, wasPost, force);
			}
			else
			{
				// Any other content type is shown as an error page with the status code and
				// description.
				new ErrorDocument(response, prevUrl, url);
			}
			
			return showLastForm;
		}
		
		/// <summary>
		/// Fetches url, from the cache unless force is set, and displays it. After ProcessResponse
		/// returns true, the loading form is stopped if visible; otherwise the old document is
		/// destroyed or the server form hidden. A null from ExecuteGet means failure or cancel was
		/// already handled there.
		/// </summary>
		public static void Get(Uri previousUrl, Uri url, string loadingMessage, bool force, Document visibleDocument)
		{
			CachedResponse response = ExecuteGet(previousUrl, url, loadingMessage, force, true, visibleDocument);
			if (response != null)
			{
				// On a cache hit the loading form was never started, so a wait cursor covers the
				// parsing time instead.
				if (!loadingForm.Visible)
				{
					Cursor.Current = Cursors.WaitCursor;
					Cursor.Show();
				}
				if (ProcessResponse(previousUrl, url, response, false, force))
				{
					if (loadingForm.Visible)
					{
						loadingForm.Stop();
					}
					else if (visibleDocument != null)
					{
						visibleDocument.Destroy();
					}
					else
					{
						if (MainApp.ServerFormVisible())
						{
							MainApp.ServerFormHide();
						}
					}
				}
				Cursor.Hide();
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Returns the cached response unless it is missing or force is true; otherwise it sends an
		/// asynchronous GET and polls for it. When the user cancels with handleCancel false, only
		/// the loading form stops, as in GetBitmap. With handleCancel true, it returns to the
		/// server form if there is no previous URL, or otherwise reloads the previous URL, and then
		/// returns null.
		/// </summary>
		public static CachedResponse ExecuteGet(Uri previousUrl, Uri url, string loadingMessage, bool force, bool handleCancel, Document visibleDocument)
		{
			if (loadingForm == null)
			{
				loadingForm = new LoadingForm();
			}

			CachedResponse response = Cache.Get(url);
			if (response == null || force)
			{
				if (loadingMessage != hideLoading)
				{
					loadingForm.Start(loadingMessage, true);
				}

				// The current screen is torn down before the request goes out, so every failure
				// path has to restore something via ShowLastForm or Get.
				if (visibleDocument != null)
				{
					visibleDocument.Destroy();
				}
				else if (MainApp.ServerFormVisible())
				{
					MainApp.ServerFormHide();
				}

				if (force)
				{
					// With force the stale entry is dropped even though the fetch may still fail.
					Cache.Remove(url);
				}

				HttpWebRequest request = Session.NewWebRequest(previousUrl, url, "GET");
				RequestState rs = new RequestState(request);
				request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs); 

				int timeoutTicks = Environment.TickCount + TIMEOUT;

				// Wait for response
				while ((rs.response == null) && (rs.exception == null))
				{
					if (loadingForm.cancelled)
					{
						// Aborts on a separate thread so the UI loop is not held up by Abort.
						rs.AbortRequest();
						if (!handleCancel)
						{
							loadingForm.Stop();
						}
						else if (previousUrl == null)
						{
							MainApp.ServerFormShow();
							loadingForm.Stop();
						}
						else
						{
							// Reloads the previous page, normally from the cache, as the cancel
							// result.
							Get(null, previousUrl, null, false, null);
						}
						return null;
					}

					// Check for timeout
					if (timeoutTicks < Environment.TickCount)
					{
						// Setting exception ends the loop; HandleConnectionException then aborts
						// the request and reports the timeout.
						rs.exception = new WebException("Connection timed out!", WebExceptionStatus.Timeout);
					}

					Thread.Sleep(100);
					// Lets the loading form's cancel button run and set cancelled while waiting.
					Application.DoEvents();
				}

				// Check for any exceptions thrown by WebRequest
				if (!HandleConnectionException(rs.exception, request, rs.response, visibleDocument))
				{
					return null;
				}

				if (rs.response != null)
				{
					// Session id and auto-logout values are taken from every response, even one
					// whose body fails to read.
					Session.Set(rs.response.Headers["X-SessionID"]);
					Session.SetLogoutTimeout(rs.response.Headers["X-AutoLogout"]);

					byte[] body = null;
                    try
                    {
                        body = ReadBody(rs.response);
                    }
                    catch (System.Net.Sockets.SocketException se)
                    {
                        // Connection was closed during stream reading phase.
                        MessageBox.Show("Error: Connection failed to server '" + Session.Server + "': " + se.Message, "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                        DocumentFactory.ShowLastForm(visibleDocument);
                        rs.response.Close();
                        return null;
                    }

					// Any earlier entry is replaced, and only statuses below 300 are cached, so
					// redirects and errors are fetched again next time.
					Cache.Remove(url);
					response = new CachedResponse(
						(int)rs.response.StatusCode,
						rs.response.StatusDescription,
						rs.response.ContentType,
						body);
					if (response.StatusCode < 300)
					{
						Cache.Add(url, response);
					}
                    rs.response.Close();
				}
			}

			return response;
		}

		/// <summary>
		/// Sends a form-encoded POST and displays the reply. ProcessResponse gets wasPost true,
		/// which keeps the first part of a multipart reply out of the cache, and force true. The
		/// loading form is stopped at the end on every path.
		/// </summary>
		public static void Post(Uri previousUrl, Uri url, string postData, string loadingMessage, Document visibleDocument)
		{
            bool success = true;
            // Show the loading indicator
			if (loadingMessage != null && loadingMessage != "")
			{
				loadingForm.Start(loadingMessage, false);
			}
			else
			{
                loadingForm.Start("Performing Action...", false);
			}

			if (visibleDocument != null)
			{
				visibleDocument.Destroy();
			}
			else if (MainApp.ServerFormVisible())
			{
				MainApp.ServerFormHide();
			}
			HttpWebResponse response = ExecutePost(previousUrl, url, postData, "application/x-www-form-urlencoded", null, visibleDocument);

			// Process the returned response
			if (response != null)
			{
                byte[] body = null;
                try
                {
                    body = ReadBody(response);
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // Connection was closed during stream reading phase.
                    success = false;
                    MessageBox.Show("Error: Connection failed to server '" + Session.Server + "': " + se.Message, "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    DocumentFactory.ShowLastForm(visibleDocument);
                }

                if (success)
                {
                    CachedResponse cr = new CachedResponse(
                        (int)response.StatusCode,
                        response.StatusDescription,
                        response.ContentType,
                        body);
                    response.Close();

                    // force is passed as true, so a FormDocument built from the reply receives it.
                    success = ProcessResponse(previousUrl, url, cr, true, true);
                }
			}
            else
            {
                success = false;
            }

            loadingForm.Stop();
		}

		/// <summary>
		/// Builds and sends a POST, then waits like ExecuteGet but with no cancel check. It returns
		/// the open response, which the caller must read and Close, or null after
		/// HandleConnectionException has reported a failure.
		/// </summary>
		public static HttpWebResponse ExecutePost(Uri previousUrl, Uri url, string postData, string contentType, NameValueCollection headers, Document visibleDocument)
		{
			// Create the request
			HttpWebRequest request = Session.NewWebRequest(previousUrl, url, "POST");
			request.ContentType = contentType;
			if (headers != null)
			{
				request.Headers.Add(headers);
			}
			
			// Write the body to the request
			if (postData != null && postData != "")
			{
				Byte[] byteArray = Encoding.UTF8.GetBytes(postData);
				// Buffering the written body lets the request work out the content length itself.
				request.AllowWriteStreamBuffering = true;
				Stream newStream = request.GetRequestStream();  
				newStream.Write(byteArray, 0, byteArray.Length);  
				newStream.Close();
			}
			else
			{
				// An empty body still opens and closes the request stream, with an explicit length
				// of 0.
				request.ContentLength = 0;
				Stream newStream = request.GetRequestStream();  
				newStream.Close();
			}
			
			RequestState rs = new RequestState(request);
			request.BeginGetResponse(new AsyncCallback(ResponseCallback), rs); 

			int timeoutTicks = Environment.TickCount + TIMEOUT;

			while ((rs.response == null) && (rs.exception == null))
			{
				// Check for timeout
				if (timeoutTicks < Environment.TickCount)
				{
					rs.exception = new WebException("Connection timed out!", WebExceptionStatus.Timeout);
				}

				Thread.Sleep(100);
				Application.DoEvents();
			}

			// Check for any exceptions thrown by WebRequest
			if (!HandleConnectionException(rs.exception, request, rs.response, visibleDocument))
			{
				return null;
			}

			Session.Set(rs.response.Headers["X-SessionID"]);
			Session.SetLogoutTimeout(rs.response.Headers["X-AutoLogout"]);

			return rs.response;
		}

		/// <summary>
		/// Brings back the server form only when nothing else remains on screen: no document was
		/// passed, or it has already been destroyed.
		/// </summary>
		private static void ShowLastForm(Document visibleDocument)
		{
			if (visibleDocument == null || visibleDocument.destroyed)
			{
				MainApp.ServerFormShow();
				loadingForm.Stop();
			}
		}

		/// <summary>
		/// Resolves bitmapFile relative to url and fetches it silently, without a loading form and
		/// without cancel handling, then decodes the body as an image. Returns null when the fetch
		/// fails.
		/// </summary>
		public static Bitmap GetBitmap(Uri url, string bitmapFile, bool force)
		{
			Bitmap bitmap = null;

			Uri bitmapUrl = HttpUtility.GetUri(url, bitmapFile);
			CachedResponse response = ExecuteGet(null, bitmapUrl, hideLoading, force, false, null);

			if (response != null)
			{
				MemoryStream ms = new MemoryStream(response.Body, 0, response.Body.Length);
				string rawBitmap = Encoding.ASCII.GetString(response.Body, 0, response.Body.Length);
				bitmap = new Bitmap(ms);
			}

			return bitmap;
		}

		/// <summary>
		/// Returns true only when there is no exception, the IdoServer header starts with the
		/// expected server prefix, and ContentLength is not 0. An unknown length of -1 passes.
		/// Every other case shows a message, restores the last form and returns false.
		/// </summary>
		private static bool HandleConnectionException(Exception e, HttpWebRequest request, HttpWebResponse response, Document visibleDocument)
		{
			string serverHeaderValue = null;
			if (response != null)
			{
				serverHeaderValue = response.Headers["IdoServer"];
				if (serverHeaderValue != null)
					serverHeaderValue = serverHeaderValue.Substring(serverHeaderValue.IndexOf("/") + 1);
			}

			if (e is WebException)
			{
				WebException we = (WebException)e;
				// Timeout is the only status this code creates itself, so the still-pending
				// request is aborted here.
				if (we.Status == WebExceptionStatus.Timeout)
				{
					request.Abort();
					MessageBox.Show("Error: Connection timed out to server '" + Session.Server + "'.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else if (we.Status == WebExceptionStatus.ReceiveFailure)
				{
					MessageBox.Show("Error: Could not connect to '" + Session.Server + "', please ensure that your wireless data connection is properly configured.\n\n" + we.Message, "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else if (we.Status == WebExceptionStatus.SecureChannelFailure)
				{
					MessageBox.Show("Error: The server '" + Session.Server + "' does not appears to be configured to use HTTPS.\n\n" + we.Message, "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else if (we.Status == WebExceptionStatus.ConnectFailure)
				{
					MessageBox.Show("Error: Could not connect to server '" + Session.Server + "'.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else if (we.Status == WebExceptionStatus.TrustFailure)
				{
					MessageBox.Show("Error: The SSL Certificate on the server '" + Session.Server + "' could not be trusted.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else if (we.Status == WebExceptionStatus.NameResolutionFailure)
				{
					MessageBox.Show("Error: Could not connect to server '" + Session.Server + "', ensure that your wireless device is turned on and you are currently in network coverage.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
				else
				{
					MessageBox.Show("Error: Could not connect to server '" + Session.Server + "': " + we.Status.ToString(), "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				}
			}
			else if (e != null)
			{
				MessageBox.Show("Exception Error getting document:\n\n" + e.ToString(), "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			else if (!("" + response.Headers["IdoServer"]).StartsWith("Quamelor"))
			{
				MessageBox.Show("Error: The server '" + Session.Server + "' does not appear to be running the Mobile Admin server software.  It is running '" + response.Server + "'.", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			else if (response.ContentLength == 0)
			{
				MessageBox.Show("Error: The Mobile Admin client received an invalid response, please contact support@vendor.example in order to resolve the problem (" + response.StatusCode + ":" + response.StatusDescription + ").", "GalriVio", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
			else
			{
				return true;
			}

			ShowLastForm(visibleDocument);
			return false;
		}

		/// <summary>
		/// Chooses the document class from the root element name; the constructed object is not
		/// kept here. "list" and "iconlist" share ListDocument and differ only by its flag, and
		/// unknown names fall back to TextDocument.
		/// </summary>
		private static void parseDoc(XmlNode node, Uri prevUrl, Uri url, bool force)
		{
			string nodeName = node.Name;
			switch (nodeName)
			{
				case "list":
					new ListDocument(node, prevUrl, url, false);
					break;
				case "table":
					new TableDocument(node, prevUrl, url);
					break;
				case "listview":
					new ListViewDocument(node, prevUrl, url);
					break;
				case "iconlist":
					new ListDocument(node, prevUrl, url, true);
					break;
				case "form":
					new FormDocument(node, prevUrl, url, force);
					break;
				case "popup":
					new PopupDocument(node, prevUrl, url);
					break;
				case "text":
					new TextDocument(node, prevUrl, url);
					break;
				case "console":
					new CommandDocument(node, prevUrl, url);
					break;
				case "wait":
					new WaitDocument(node, prevUrl, url);
					break;
				default:
					new TextDocument(node, prevUrl, url);
					break;
			}
		}	

		/// <summary>
		/// Completes the request started by BeginGetResponse, possibly on another thread. It stores
		/// either the response or the exception in RequestState, where the polling loops pick it
		/// up.
		/// </summary>
		public static void ResponseCallback (IAsyncResult asynchronousResult) 
		{
			RequestState rs = (RequestState) (asynchronousResult.AsyncState);
			try
			{
				rs.response = (HttpWebResponse)rs.request.EndGetResponse(asynchronousResult); 
			}
			catch (WebException we)
			{
                // Servers may report a status as an exception while still returning a usable response.
                if (we.Response is HttpWebResponse)
                {
                    // Stored as an ordinary response so error statuses reach CachedResponse and
                    // ProcessResponse rather than the connection error messages.
                    rs.response = (HttpWebResponse)we.Response;
                }
                else
                {
                    rs.exception = we;
                }
			}
		}
	}

	/// <summary>
	/// Shared between a polling caller and ResponseCallback; exactly one of response and exception
	/// ends the wait.
	/// </summary>
	internal class RequestState
	{
		public HttpWebRequest request;
		public HttpWebResponse response = null;
		public Exception exception = null;

		public bool aborted = false;
		public RequestState(HttpWebRequest request)
		{
			this.request = request;
		}
		/// <summary>
		/// Runs Abort on a new thread, or inline on the calling thread if starting that thread
		/// throws.
		/// </summary>
		public void AbortRequest()
		{
            try
            {
                Thread abortThread = new Thread(new ThreadStart(AbortThread));
                abortThread.Start();
            }
            catch
            {
                AbortThread();
            }
		} 
		private void AbortThread()
		{
			request.Abort();
		}
	}
}
