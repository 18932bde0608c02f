using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GalriVio;
using Quamelor;
using Xunit;

namespace GalriVio.Tests
{
	/// <summary>
	/// Serves the client, on 127.0.0.1, the documents the server's own classes write, and records what it asks for;
	/// opens documents the way the program does (DocumentFactory.Get) and answers the message boxes they show.
	/// </summary>
	[Collection("GalriVio")]
	public abstract class ClientTest : IDisposable
	{
		static readonly HttpListener listener = new HttpListener();
		protected static readonly string Base;
		static readonly Dictionary<string, Tuple<MobileAdminDocument, string[]>> docs = new Dictionary<string, Tuple<MobileAdminDocument, string[]>>();
		protected static readonly List<string> Requests = new List<string>();
		protected static readonly List<string> Posts = new List<string>();
		protected static string LastUserAgent;
		protected static Form ServerForm;
		/// <summary>When set, answers every request (method, URL, body) in place of the documents served.</summary>
		protected static Func<string, Uri, byte[], HttpResponseWrapper> Pages;
		protected readonly List<string> Boxes = new List<string>();
		readonly Timer answer = new Timer();

		static ClientTest()
		{
			int port = new Random().Next(20000, 60000);
			Base = "http://127.0.0.1:" + port + "/quamelor/";
			listener.Prefixes.Add(Base);
			listener.Start();
			new System.Threading.Thread(Listen) { IsBackground = true }.Start();
			Session.LoadState();
		}

		static void Listen()
		{
			while (true)
			{
				HttpListenerContext c = listener.GetContext();
				string path = c.Request.Url.AbsolutePath.Substring("/quamelor/".Length);
				string body = new StreamReader(c.Request.InputStream).ReadToEnd();
				lock (Requests)
				{
					Requests.Add(path + c.Request.Url.Query + (c.Request.Headers["X-SessionID"] != null ? " X-SessionID=" + c.Request.Headers["X-SessionID"] : ""));
					LastUserAgent = c.Request.UserAgent;
					if (c.Request.HttpMethod == "POST")
						Posts.Add(c.Request.ContentType + " " + body);
				}
				if (path == "Slow.cs")
					System.Threading.Thread.Sleep(1000);
				Tuple<MobileAdminDocument, string[]> doc;
				lock (docs)
					docs.TryGetValue(path, out doc);
				HttpResponseWrapper written = new HttpResponseWrapper();
				if (Pages != null)
				{
					written = Pages(c.Request.HttpMethod, c.Request.Url, Encoding.UTF8.GetBytes(body));
					doc = Tuple.Create<MobileAdminDocument, string[]>(null, new string[0]);
				}
				else if (doc == null)
				{
					doc = Tuple.Create<MobileAdminDocument, string[]>(null, new string[0]);
					written.Write("Not found");
				}
				else
					doc.Item1.WriteResponse(written);
				if (Pages == null)
					written.End();
				c.Response.StatusCode = Pages != null ? written.StatusCode : doc.Item1 == null ? 404 : 200;
				c.Response.ContentType = written.ContentType;
				if (Array.IndexOf(doc.Item2, "IdoServer") < 0)
					c.Response.AddHeader("IdoServer", "Quamelor/2.1.0");
				for (int i = 0; i + 1 < doc.Item2.Length; i += 2)
					if (doc.Item2[i + 1] != null)
						c.Response.AddHeader(doc.Item2[i], doc.Item2[i + 1]);
				byte[] answer = ((MemoryStream)written.OutputStream).ToArray();
				try
				{
					c.Response.OutputStream.Write(answer, 0, answer.Length);
					c.Response.Close();
				}
				catch (IOException)
				{
					// the client gave up waiting (a cancelled load)
				}
			}
		}

		protected ClientTest()
		{
			// New forms for the first test and after a test that ended the program (which disposes them)
			if (ServerForm == null || ServerForm.IsDisposed)
				ServerForm = new Form();
			typeof(MainApp).GetField("serverForm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ServerForm);
			if (DocumentFactory.loadingForm != null && DocumentFactory.loadingForm.IsDisposed)
				DocumentFactory.loadingForm = null;
			Session.ClearSession();
			Cache.Clear();
			lock (Requests) { Requests.Clear(); Posts.Clear(); }
			// Message boxes are modal: answer Yes or close each one, and keep "caption: text".
			answer.Interval = 100;
			answer.Tick += delegate
			{
				foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
				{
					Boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					Button yes = All(box).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Yes");
					if (yes != null)
						yes.PerformClick();
					else
						box.Close();
				}
			};
			answer.Start();
		}

		/// <summary>Puts a document at path, with extra response headers as name, value pairs.</summary>
		protected static void Serve(string path, MobileAdminDocument doc, params string[] headers)
		{
			lock (docs)
				docs[path] = Tuple.Create(doc, headers);
		}

		protected static Uri Url(string path)
		{
			return new Uri(Base + path);
		}

		/// <summary>Opens path as the program opens its first document; gives the form of the document shown.</summary>
		protected static Form Open(string path)
		{
			DocumentFactory.Get(null, Url(path), null, true, null);
			return Shown();
		}

		/// <summary>The document form shown last.</summary>
		protected static Form Shown()
		{
			Application.DoEvents();
			return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == "GalriVio" && !(f is LoadingForm));
		}

		protected static T Find<T>(Control parent) where T : Control
		{
			return All(parent).OfType<T>().FirstOrDefault();
		}

		protected static IEnumerable<Control> All(Control parent)
		{
			foreach (Control c in parent.Controls)
			{
				yield return c;
				foreach (Control d in All(c))
					yield return d;
			}
		}

		/// <summary>Selects the item at index alone and activates it, as a click on it does.</summary>
		protected static void Activate(ListView view, int index)
		{
			foreach (ListViewItem item in view.Items)
				item.Selected = item.Index == index;
			typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { EventArgs.Empty });
		}

		/// <summary>
		/// Runs the program as Main does, with this server saved, and clicks the command on the first document it shows;
		/// returns once the program has ended.
		/// </summary>
		protected static void RunAndClick(string command)
		{
			Session.Server = "127.0.0.1";
			Session.Port = Url("").Port;
			Session.UseHTTPS = false;
			Session.SaveState();
			Timer click = new Timer { Interval = 100 };
			click.Tick += delegate
			{
				Form form = Shown();
				if (form != null && !(form is ServerForm_PocketPC))
				{
					click.Dispose();
					Command(form, command).PerformClick(); // not Click: its DoEvents would take the program's quit message
				}
			};
			click.Start();
			typeof(MainApp).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		/// <summary>Clicks the menu command labelled text (on the menu bar or under Options).</summary>
		protected static void Click(Form form, string text)
		{
			Command(form, text).PerformClick();
			Application.DoEvents();
		}

		static MenuItem Command(Form form, string text)
		{
			return form.Menu.MenuItems.Cast<MenuItem>().SelectMany(m => new[] { m }.Concat(m.MenuItems.Cast<MenuItem>())).First(m => m.Text == text);
		}

		public virtual void Dispose()
		{
			answer.Dispose();
			// Documents left open are dropped without Close, which would end the program.
			foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is LoadingForm) && f != ServerForm).ToArray())
				f.Dispose();
			ServerForm.Hide();
		}
	}
}
