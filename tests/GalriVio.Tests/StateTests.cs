using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Quamelor;
using Xunit;

namespace GalriVio.Tests
{
	public class StateTests : ClientTest
	{
		static readonly string State = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "quamelor.dat");

		[Fact]
		public void StateIsKeptBesideTheProgramAndReadBack()
		{
			Session.Server = "127.0.0.1";
			Session.Port = 8080;
			Session.UseHTTPS = true;
			Session.SessionID = "LDAP:abc";
			Session.SaveState();
			Assert.True(File.Exists(State));
			Session.Server = "";
			Session.Port = 1;
			Session.UseHTTPS = false;
			Session.SessionID = null;

			Session.LoadState();
			Assert.Equal("127.0.0.1", Session.Server);
			Assert.Equal(8080, Session.Port);
			Assert.True(Session.UseHTTPS);
			Assert.Equal("LDAP:abc", Session.SessionID);
		}

		[Fact]
		public void AnotherVersionDropsTheSessionAndTheCache()
		{
			Serve("Servers.cs", new XmlText("Servers", "x", false));
			Open("Servers.cs");
			Session.SessionID = "LDAP:abc";
			Session.SaveState();
			string[] lines = File.ReadAllLines(State);
			lines[4] = "1.0.0";
			File.WriteAllLines(State, lines);

			Session.LoadState();
			Assert.Null(Session.SessionID);
			Assert.Null(Cache.Get(Url("Servers.cs")));
		}

		[Fact]
		public void SessionIsEchoedUntilTheServerClearsIt()
		{
			Serve("Login.cs", new XmlText("Welcome", "in", false), "X-SessionID", "LDAP:abc");
			Serve("Logout.cs", new XmlText("Bye", "out", false), "X-SessionID", "");
			Assert.Contains("Logout", Open("Login.cs").Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text));

			Form form = Open("Logout.cs");
			Assert.Equal("Logout.cs X-SessionID=LDAP:abc", Requests.Last());
			Assert.Null(Session.SessionID);
			Open("Logout.cs");
			Assert.Equal("Logout.cs", Requests.Last());
		}

		[Fact]
		public void LogoutDropsTheSessionAndTheCacheAndEndsTheProgram()
		{
			Serve("Servers.cs", new XmlText("Servers", "x", false), "X-SessionID", "LDAP:abc");
			RunAndClick("Logout");
			Assert.Equal("Confirm Logout: Are you sure you want to logout?", Boxes.Single());
			Assert.Null(Session.SessionID);
			Assert.Equal(new[] { "", "127.0.0.1" }, File.ReadAllLines(State).Take(2));
			Assert.Null(Cache.Get(Url("Servers.cs")));
		}

		[Fact]
		public void ExitEndsTheProgramAndKeepsItsState()
		{
			Serve("Servers.cs", new XmlText("Servers", "x", false), "X-SessionID", "LDAP:abc");
			RunAndClick("Exit");
			Assert.Equal(new[] { "LDAP:abc", "127.0.0.1", Url("").Port.ToString() }, File.ReadAllLines(State).Take(3));
		}

		[Fact]
		public void CancelledLoadGoesBackToTheDocumentBefore()
		{
			XmlList list = new XmlList("Servers");
			list.AddLink("Slow", "Slow.cs");
			Serve("Servers.cs", list);
			Form form = Open("Servers.cs");
			Timer cancel = new Timer { Interval = 300 };
			cancel.Tick += delegate { DocumentFactory.loadingForm.cancelled = true; cancel.Dispose(); };
			cancel.Start();
			Click(form, "Slow");
			Assert.Equal("Servers", All(Shown()).OfType<Label>().First().Text);
			Assert.Equal(new[] { "Servers.cs", "Slow.cs" }, Requests);
		}

		[Fact]
		public void ConnectKeepsTheServerAndOpensItsServersPage()
		{
			Serve("Servers.cs", new XmlText("Servers", "x", false));
			Session.UseHTTPS = true;
			using (ServerForm_PocketPC connect = new ServerForm_PocketPC())
			{
				connect.Controls.OfType<TextBox>().First().Text = "127.0.0.1"; // the port box holds a text box too
				All(connect).OfType<NumericUpDown>().First().Value = Url("").Port;
				All(connect).OfType<CheckBox>().First().Checked = false;
				Click(connect, "Connect");
			}
			Assert.Equal(new[] { "Servers.cs" }, Requests);
			Assert.Equal(new[] { "", "127.0.0.1", Url("").Port.ToString(), "False" }, File.ReadAllLines(State).Take(4));
		}

		[Fact]
		public void LaunchAfterTheAutoLogoutTimeDropsTheSession()
		{
			Serve("Servers.cs", new XmlText("Servers", "x", false));
			Session.Server = "127.0.0.1";
			Session.Port = Url("").Port;
			Session.UseHTTPS = false;
			Session.SessionID = "LDAP:abc";
			Session.LogoutTimeout = 1;
			Session.LastExitTime = Environment.TickCount - 2 * 60 * 1000;

			MainApp.LaunchDocument(false);
			Assert.Equal(new[] { "Servers.cs" }, Requests);
			Assert.Null(Session.SessionID);

			// a tick count saved before the device restarted
			Session.SessionID = "LDAP:abc";
			Session.LogoutTimeout = 1;
			Session.LastExitTime = Environment.TickCount + 60 * 1000;
			MainApp.LaunchDocument(false);
			Assert.Null(Session.SessionID);
		}

		[Fact]
		public void CachedDocumentIsShownWithoutTheNetworkAfterARestart()
		{
			Serve("Servers.cs", new XmlText("Servers", "cached", false));
			Open("Servers.cs");
			// a restart: the cache index is read again from disk
			typeof(Cache).GetField("indexLoaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			((Hashtable)typeof(Cache).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

			DocumentFactory.Get(null, Url("Servers.cs"), null, false, null);
			Assert.Equal("cached", Find<TextBox>(Shown()).Text);
			Assert.Single(Requests);

			Cache.Clear();
			Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(State), "cache")));
		}

		[Fact]
		public void MultipartAnswerFillsTheCacheWithItsOtherParts()
		{
			MultipartDocument parts = new MultipartDocument();
			parts.AddDocument(new XmlText("First", "one", false), "text/xml");
			parts.AddDocument(new XmlText("Second", "two", false), "text/xml", "Second.cs");
			Serve("Both.cs", parts);

			Assert.Equal("one", Find<TextBox>(Open("Both.cs")).Text);
			DocumentFactory.Get(null, Url("Second.cs"), null, false, null);
			Assert.Equal("two", Find<TextBox>(Shown()).Text);
			Assert.Equal(new[] { "Both.cs" }, Requests);
		}

		[Fact]
		public void PopupWithoutNextDocumentAsFirstDocumentEndsTheProgram()
		{
			Serve("Servers.cs", new XmlPopup("The server has not been activated."));
			Open("Servers.cs");
			Assert.Equal(new[] { "GalriVio: The server has not been activated." }, Boxes);
			Assert.False(ServerForm.Visible);
		}
	}
}
