using System;
using System.IO;
using System.Text;
using Xunit;

namespace DominoPages.Tests
{
	public class DominoTests : DominoTest
	{
		string[] PersonForm(string first, string last, string user, string title)
		{
			return new[] { L("First name"), first, L("Middle name"), "", L("Last name"), last, L("User name"), user,
				L("Short name/UserID"), "", L("Personal title"), title, L("Generational qualifier"), "", L("Internet password"), "",
				L("Sametime server"), "", L("Mail system"), "1" };
		}

		string[] GroupForm(string name, string type, string description)
		{
			return new[] { L("Group name"), name, L("Group type"), type, L("Category"), "", L("Description"), description,
				L("Mail Domain"), "", L("Internet address"), "" };
		}

		[Fact]
		public void ChooseServerListsTheServerDocumentOfThisHostOnce()
		{
			string home = Page("");
			Assert.Contains("label=\"Mail01/Example\" url=\"?server=localhost&amp;method=DisplayNotesServer", home);
			Assert.Equal(home.IndexOf("DisplayNotesServer"), home.LastIndexOf("DisplayNotesServer"));
			Assert.DoesNotContain("Hub02", home);
		}

		[Fact]
		public void LoginIsKeptAndAWrongPasswordLeadsBackToTheLogin()
		{
			Assert.Contains("<password label=", Page("method=DisplayLogin"));
			Assert.Equal(400, Status);
			Assert.Contains(L("Logged in", "Ann Admin"), Page("method=DoLogin", L("User name"), "Ann Admin", L("Password"), "secret"));
			Assert.Contains("People &amp; Groups", Page("method=DisplayNotesServer"));
			Page("method=DoLogin", L("User name"), "Ann Admin", L("Password"), "wrong");
			Assert.Contains(L("Invalid username or password"), Page("method=DisplayNotesServer"));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void ServerMenuProbesTheConsoleAndLinksTheAreas()
		{
			string menu = Page("method=DisplayNotesServer");
			foreach (string area in new[] { "DisplayPeopleGroups", "DisplayFiles", "DisplayServer", "DisplayMessaging", "DisplayConfiguration" })
				Assert.Contains("method=" + area + "&amp;", menu);
			Assert.Contains("Server Hub02/Example not responding", Send<Quamelor.MobileAdmin.Domino>("server=localhost&nserver=Hub02/Example&method=DisplayNotesServer"));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void PeopleAreListedFoundAddedViewedAndDeleted()
		{
			Assert.Contains("Chen, Carol", Page("method=DisplayPeople"));
			string found = Page("method=DoPeopleFind", L("Name"), "BAK");
			Assert.Contains("Baker, Bob", found);
			Assert.DoesNotContain("Chen", found);
			Assert.Contains(L("Created Person", "Dole, Dan"), Page("method=DoAddPerson", PersonForm("Dan", "Dole", "Dan Dole/Example", "")));
			string names = Read("names.nsf");
			Assert.Contains("<item name=\"Fullname\">CN=Dan Dole/O=Example</item>", names);
			Assert.Contains("<item name=\"MailDomain\">Example</item>", names.Substring(names.IndexOf("Dan Dole")));
			string id = names.Substring(names.LastIndexOf("<document id=\"") + 14, 3);
			Assert.Contains(L("Person Title", "Dan Dole/Example"), Page("method=DisplayPerson&noteid=" + id));
			Assert.Contains(L("Deleted Person"), Page("method=DeletePerson&noteid=" + id, "command", "delete"));
			Assert.DoesNotContain("Dole", Page("method=DisplayPeople"));
		}

		[Fact]
		public void PersonBasicsMailAndAdministrationAreSaved()
		{
			Assert.Contains(L("Saved Person"), Page("method=SavePerson&noteid=90E", PersonForm("Bob", "Baker", "Bob Baker/Example", "Dr.")));
			Assert.Contains("value=\"Dr.\"", Page("method=DisplayPerson&noteid=90E"));
			Page("method=SavePersonMail&noteid=90E", L("Mail system"), "1", L("Domain"), "Example", L("Mail server"), "Mail01/Example",
				L("Mail file"), "mail\\bob", L("Forwarding address"), "", L("Internet address"), "bob@example.invalid", L("Encrypt mail before storing"), "true");
			string mail = Page("method=DisplayPersonMail&noteid=90E");
			Assert.Contains("value=\"mail\\bob\"", mail);
			Assert.Contains("<item name=\"EncryptIncomingMail\">1</item>", Read("names.nsf"));
			Page("method=SavePersonAdministration&noteid=90E", L("Check password"), "1", L("Required change interval"), "90",
				L("Grace period"), "7", L("Password digest"), "", L("Force user to change Internet Password on next login"), "false");
			Assert.Contains("value=\"90\"", Page("method=DisplayPersonAdministration&noteid=90E"));
		}

		[Fact]
		public void GroupsAreListedFoundAddedSavedAndDeleted()
		{
			Assert.Contains("LocalDomainAdmins", Page("method=DisplayGroups"));
			Assert.DoesNotContain("LocalDomainAdmins", Page("method=DoGroupsFind", L("Name"), "sal"));
			Assert.Contains(L("Created Group", "Support"), Page("method=DoAddGroup", GroupForm("Support", "1", "")));
			string names = Read("names.nsf");
			string id = names.Substring(names.LastIndexOf("<document id=\"") + 14, 3);
			Assert.Contains(L("Saved Group"), Page("method=SaveGroup&noteid=" + id, GroupForm("Support", "2", "Help desk")));
			string group = Page("method=DisplayGroup&noteid=" + id);
			Assert.Contains("value=\"Help desk\"", group);
			Assert.Contains(L("Deleted Group"), Page("method=DeleteGroup&noteid=" + id, "command", "delete"));
			Assert.DoesNotContain("Support", Page("method=DisplayGroups"));
		}

		[Fact]
		public void GroupMembersAreAddedByPartialNameAndRemoved()
		{
			Assert.Contains(L("Added Member", "CN=Carol Chen/O=Example", "LocalDomainAdmins"), Page("method=DoAddMember&noteid=916", L("Name"), "Carol"));
			Assert.Contains(L("Added Member", "CN=Hub02/O=Example", "LocalDomainAdmins"), Page("method=DoAddMember&noteid=916", L("Name"), "hub"));
			string choices = Page("method=DoAddMember&noteid=916", L("Name"), "a");
			Assert.Contains("Sales", choices);
			Assert.Contains("Bob Baker/Example", choices);
			Page("method=DoAddMember&noteid=916", L("Add Member"), "CN=Bob Baker/O=Example");
			Assert.Contains("Carol Chen/Example", Page("method=DisplayGroupMembers&noteid=916"));
			Assert.Contains(L("Removed Member", "Ann Admin/Example", "LocalDomainAdmins"),
				Page("method=DoRemoveMember&noteid=916&member=CN%3dAnn+Admin%2fO%3dExample", "command", "remove"));
			string members = Page("method=DisplayGroupMembers&noteid=916");
			Assert.DoesNotContain("Ann Admin", members);
			Assert.Contains("Carol Chen", members);
			Assert.Contains("Bob Baker", members);
		}

		[Fact]
		public void FilesAreListedShownCompactedFixedUpAndDeleted()
		{
			string files = Page("method=DisplayFiles");
			Assert.Contains("label=\"domadmin.ntf\"", files);
			Assert.Contains("label=\"BES/state/bbaker.nsf\"", files);
			Assert.Contains("value=\"92.5%\"", Page("method=DisplayDatabase&path=names.nsf"));
			Assert.Contains(L("Compacted Database", "names.nsf"), Page("method=DoCompactDatabase&path=names.nsf", "command", "compact"));
			Page("method=DoFixupDatabase&path=names.nsf", "command", "fixup");
			string db = Page("method=DisplayDatabase&path=names.nsf");
			Assert.Contains("value=\"100%\"", db);
			Assert.Contains(DateTime.Now.ToString("yyyy"), db.Substring(db.IndexOf(L("Last Fixup"))));
			Assert.Contains(L("Deleted Database"), Page("method=DoDeleteDatabase&path=mail.box", "command", "delete"));
			Assert.False(File.Exists(Path.Combine(Data, "mail.box")));
			Page("method=DisplayDatabase&path=mail.box");
			Assert.Equal(400, Status);
		}

		[Fact]
		public void PortsAndTasksAreStoppedRestartedToldAndStarted()
		{
			Assert.Contains("Port LAN0", Page("method=DisplayServerTasks"));
			Assert.Contains(L("Activity port", "LAN0"), Page("method=DisplayPort&port=LAN0"));
			Page("method=StopPort&port=LAN0", "command", "stopport");
			Assert.DoesNotContain("Port LAN0", Page("method=DisplayServerTasks"));
			Page("method=RestartPort&port=LAN0", "command", "restartport");
			string tasks = Page("method=DisplayServerTasks");
			Assert.Contains("Port LAN0", tasks);
			Assert.DoesNotContain("Thread pool", tasks);
			Assert.Contains("process=nreplica&amp;name=Replicator", tasks);
			Assert.Contains("method=DisplayTellTask&amp;nserver=Mail01%2fExample&amp;process=replica", Page("method=DisplayServerTask&process=nreplica&name=Replicator&description=Idle"));
			Assert.Contains(L("Result popup", "Replicator: show queues"), Page("method=DisplayTellTask&process=replica&name=Replicator", L("Tell command"), "show queues"));
			Assert.Contains("Replicator: Last command: show queues", Page("method=RestartTask&process=nreplica&name=Replicator", "command", "restart"));
			Assert.Contains("0A2C:0002", File.ReadAllText(Path.Combine(Data, "domino-server.xml")));
			Assert.DoesNotContain("0A40:0002", File.ReadAllText(Path.Combine(Data, "domino-server.xml")));
			Assert.Contains(L("Stopping", "Replicator"), Page("method=StopTask&process=nreplica&name=Replicator", "command", "stop"));
			Assert.DoesNotContain("name=Replicator", Page("method=DisplayServerTasks"));
			Assert.Contains("filename=statrep", Page("method=DisplayStartTask"));
			Assert.Contains("Records server statistics", Page("method=DisplayStartTaskDetails&filename=statrep"));
			Assert.Contains(L("Starting", "statrep"), Page("method=DisplayStartTaskDetails&filename=statrep", L("Options"), ""));
			Assert.Contains("Statistics: Idle", Page("method=DisplayServerTasks"));
		}

		[Fact]
		public void ConsoleAnswersTheCommandsTheClientsConsolePosts()
		{
			Assert.Contains("<console", Page("method=DisplayServerConsole"));
			string answer = Send<Quamelor.MobileAdmin.Domino>("server=localhost&nserver=Mail01/Example&method=DisplayServerConsole", "POST",
				new System.Collections.Specialized.NameValueCollection(), Encoding.UTF8.GetBytes("stop port LAN0"));
			Assert.Equal("stop port LAN0\nPort LAN0 stopped\n> ", answer);
			Assert.EndsWith("Ports=TCPIP\n> ", Send<Quamelor.MobileAdmin.Domino>("server=localhost&nserver=Mail01/Example&method=DisplayServerConsole", "POST",
				new System.Collections.Specialized.NameValueCollection(), Encoding.UTF8.GetBytes("show config Ports")));
		}

		[Fact]
		public void ServerLogShowsEventDatesTimesAndEvents()
		{
			Assert.Contains("log=Mail+Routing", Page("method=DisplayServerLog"));
			string dates = Page("method=DisplayEvents&log=Events");
			Assert.Contains("label=\"12/17/2026\"", dates);
			Assert.Contains("label=\"12/18/2026\"", dates);
			string times = Page("method=DisplayEvents&log=Events&date=12/17/2026");
			Assert.Contains("08:00:00 AM - 08:05:00 AM", times);
			Assert.DoesNotContain("07:30", times);
			Assert.Contains("Router: Mail Router started", Page("method=DisplayEvents&log=Events&date=12/17/2026&noteid=8FA"));
		}

		[Fact]
		public void AdminRequestsAreBrowsedAndAPendingOneApproved()
		{
			Assert.Contains("Pending Approval", Page("method=DisplayAdminRequests"));
			Assert.Contains("view=A1000000000000000000000000000002", Page("method=DisplayAdminPendingApprovalViews"));
			string view = Page("method=DisplayAdminRequestView&view=A1000000000000000000000000000002");
			Assert.Contains("CN=Mail01/O=Example ", view);
			string category = Page("method=DisplayAdminRequestCategory&view=A1000000000000000000000000000002&cat=1");
			Assert.Contains("label=\"Delete person CN=Carol Chen/O=Example \"", category);
			string entry = Page("method=DisplayAdminRequestEntry&view=A1000000000000000000000000000002&entry=6E7F80911A2B3C4D5E6F708192031425&parent=1");
			Assert.Contains(L("Proxy Action 58"), entry);
			Assert.Contains("command=approve", entry);
			string approved = Page("method=DoApproveRejectAdminRequest&adminreq=6E7F80911A2B3C4D5E6F708192031425&view=A1000000000000000000000000000002&cat=1", "command", "approve");
			Assert.Contains(L("Approved Admin Request"), approved);
			Assert.DoesNotContain("CN=Mail01", approved);
			Assert.Contains(L("Log Subentries"), Page("method=DisplayAdminRequestEntry&view=A1000000000000000000000000000001&entry=6E7F80911A2B3C4D5E6F708192031425"));
			Assert.Contains("label=\"CN=Carol Chen/O=Example \"", Page("method=DisplayAdminRequestLogEntries&view=A1000000000000000000000000000001&entry=6E7F80911A2B3C4D5E6F708192031425"));
		}

		[Fact]
		public void MailboxMessagesAreListedShownAndDeleted()
		{
			Assert.Contains("mailbox=mail.box", Page("method=DisplayMessaging"));
			string box = Page("method=DisplayMailbox&mailbox=mail.box");
			Assert.Contains("12/18/2026 07:40:00 AM - Bob Baker/Examp", box);
			Assert.Contains("Mail01/Example - Ann Admin/Example", box);
			Assert.Contains("Quarterly figures", Page("method=DisplayMailboxMessage&mailbox=mail.box&noteid=8FA"));
			Assert.Contains(L("Deleted Message"), Page("method=DeleteMailboxMessage&mailbox=mail.box&noteid=8FA", "command", "delete"));
			Assert.DoesNotContain("Bob Baker", Page("method=DisplayMailbox&mailbox=mail.box"));
			Page("method=DisplayMailboxMessage&mailbox=mail.box&noteid=8FA");
			Assert.Equal(400, Status);
		}

		[Fact]
		public void ServerDocumentsAndTheirSecurityAreShownAndSaved()
		{
			Assert.Contains("noteid=8FA", Page("method=DisplayConfigurationServer"));
			string all = Page("method=DisplayAllServerDocuments");
			Assert.Contains("Hub02/Example", all);
			Assert.DoesNotContain("noteid=902", all);
			Assert.Contains("value=\"120\"", Page("method=DisplayServerDocument&noteid=8FA"));
			Assert.Contains(L("Saved Server Document"), Page("method=SaveServerDocument&noteid=8FA", L("Server name"), "Mail01/Example",
				L("Server title"), "Main mail server", L("Domain name"), "Example", L("Fully qualified Internet host name"), "mail01.example.invalid",
				L("Load Internet configurations from ServerInternet Sites documents"), "false", L("Maximum formula execution time"), "90",
				L("Mail Routing task"), "true", L("SMTP listener task"), "true", L("Servers phone number(s)"), "", L("Is this a Sametime server"), "false"));
			string doc = Page("method=DisplayServerDocument&noteid=8FA");
			Assert.Contains("value=\"Main mail server\"", doc);
			Assert.Contains("value=\"90\"", doc);
			Assert.Contains("<item name=\"Tasks\">Mail Routing</item>", Read("names.nsf"));
			Assert.DoesNotContain("SMTP Mail Routing", Read("names.nsf"));
			Assert.Contains("value=\"Ann Admin/Example\"", Page("method=DisplayServerDocumentSecurity&noteid=8FA"));
			string[] security = { "Full Access administrators", "Administrators", "Database Administrators", "Full Remote Console Administrators",
				"View-only Administrators", "System Administrator", "Restricted System Administrator", "Restricted System Commands",
				"Administer the server from a browser", "Run unrestricted methods and operations", "Sign agents to run on behalf of someone else",
				"Sign agents to run on behalf of the invoker of the agent", "Run restricted LotusScript/Java agents", "Run Simple and Formula agents",
				"Sign script libraries to run on behalf of someone else", "Run restricted Java/Javascript/COM", "Run unrestricted Java/Javascript/COM",
				"Access server", "Not access server", "Create databases and templates", "Trusted servers" };
			string[] form = new string[security.Length * 2];
			for (int i = 0; i < security.Length; i++)
			{
				form[2 * i] = L(security[i]);
				form[2 * i + 1] = i == 0 ? "Bob Baker/Example" : "";
			}
			Page("method=SaveServerDocumentSecurity&noteid=8FA", form);
			Assert.Contains("<item name=\"FullAdmin\">CN=Bob Baker/O=Example</item>", Read("names.nsf"));
		}
	}
}
