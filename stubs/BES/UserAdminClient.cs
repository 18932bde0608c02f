// Stand-in for the BlackBerry Enterprise Server user administration clients of a managed server: built as
// BBUserAdminClient.exe (BES 3.5, text blocks) and BESUserAdminClient.exe (BES 4, CSV lines). Each answers the
// options it is given from bes.xml beside it (BlackBerry servers, their users, the mailboxes that can be added and
// the IT policies) and writes the changes back to that file. Errors go to standard error with an exit code of 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

static class UserAdminClient
{
	static readonly string DataFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "bes.xml");
	static readonly string Name = Assembly.GetEntryAssembly().GetName().Name;
	static readonly string[] UserFields = { "name", "mailbox", "dn", "pin", "device", "redirection", "messageServer",
		"forwarded", "sent", "pending", "filtered", "expired", "status", "lastForward", "lastSent", "lastContact",
		"lastResult", "smtp", "mds", "otaCalendar", "itPolicy", "policyStatus", "policyId", "policySent", "policyReceived",
		"reconciliation", "created", "eaPasswordExpiry", "encryption", "serviceName", "ownerName", "ownerInfo" };
	static readonly string[] ServerFields = { "name", "status", "srp", "users", "forwarded", "sent", "pending", "filtered",
		"expired", "mds", "pid" };
	static XmlDocument data = new XmlDocument();
	static Dictionary<string, string> options = new Dictionary<string, string>();

	static int Main(string[] args)
	{
		for (int i = 0; i < args.Length; i++)
			options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : "";
		data.Load(DataFile);
		try
		{
			if (Name == "BBUserAdminClient")
				Run35();
			else
				Run4();
			data.Save(DataFile);
			return 0;
		}
		catch (ArgumentException e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}

	static string Option(string name)
	{
		string value;
		return options.TryGetValue(name, out value) ? value : null;
	}

	static XmlElement Server(string name)
	{
		XmlElement server = (XmlElement)data.SelectSingleNode("/bes/server[@name=" + Literal(name) + "]");
		if (server == null)
			throw new ArgumentException("Error Code: -3 (BlackBerry server " + name + " not found)");
		return server;
	}

	static XmlElement User(string server, string attribute, string value)
	{
		foreach (XmlElement user in Server(server).SelectNodes("user"))
			if (String.Equals(user.GetAttribute(attribute), value, StringComparison.OrdinalIgnoreCase))
				return user;
		throw new ArgumentException("Error Code: -1 (User " + value + " not found on " + server + ")");
	}

	static string Literal(string text)
	{
		return text.Contains("'") ? "concat('" + text.Replace("'", "', \"'\", '") + "')" : "'" + text + "'";
	}

	static string Value(XmlElement e, string field)
	{
		if (field == "users")
			return e.SelectNodes("user").Count.ToString();
		return e.GetAttribute(field);
	}

	static XmlElement AddUser(XmlElement server, XmlElement mailbox)
	{
		foreach (XmlElement other in data.SelectNodes("/bes/server/user"))
			if (other.GetAttribute("dn") == mailbox.GetAttribute("dn"))
				throw new ArgumentException("Error Code: -2 (User already exists on " + ((XmlElement)other.ParentNode).GetAttribute("name") + ")");
		XmlElement user = data.CreateElement("user");
		foreach (string field in new[] { "name", "mailbox", "dn", "smtp" })
			user.SetAttribute(field, mailbox.GetAttribute(field));
		user.SetAttribute("pin", "");
		user.SetAttribute("status", "Pending activation");
		user.SetAttribute("mds", "Enabled");
		user.SetAttribute("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
		server.AppendChild(user);
		return user;
	}

	// BES 3.5: -n host [-s server] then -i (status), -l (users), -u (user details), -a/-d dn (add, delete), -me/-md dn (MDS)
	static void Run35()
	{
		string bes = Option("-s");
		Console.WriteLine("BBUserAdminClient version " + Assembly.GetEntryAssembly().GetName().Version);
		Console.WriteLine("BlackBerry user administration client (stand-in)");
		Console.WriteLine();
		Console.WriteLine("Connected to " + Option("-n"));
		Console.WriteLine();
		Console.WriteLine("BlackBerry servers:");
		if (Option("-i") != null)
			foreach (XmlElement server in data.SelectNodes("/bes/server"))
			{
				if (bes != null && server.GetAttribute("name") != bes)
					continue;
				Console.WriteLine(server.GetAttribute("name"));
				foreach (string label in new[] { "Service Status:status", "SRP Status:srp", "Number of Users:users",
					"Messages Forwarded:forwarded", "Messages Sent:sent", "Messages Pending:pending", "Messages Filtered:filtered",
					"Messages Expired:expired", "External Services:external", "PID:pid" })
					Console.WriteLine(label.Split(':')[0] + ": " + Value(server, label.Split(':')[1]));
				Console.WriteLine();
			}
		else if (Option("-l") != null)
		{
			Console.WriteLine("Users currently on " + bes + ":");
			foreach (XmlElement user in Server(bes).SelectNodes("user"))
				Console.WriteLine(user.GetAttribute("name") + "\nDN:" + user.GetAttribute("dn") + "\nEmail:" + user.GetAttribute("smtp") +
					"\nPIN:" + user.GetAttribute("pin") + "\n");
		}
		else if (Option("-u") != null)
			foreach (XmlElement user in Server(bes).SelectNodes("user"))
			{
				Console.WriteLine(user.GetAttribute("name"));
				string[] labels = { "PIN:pin", "Device Type:device", "Redirection:redirection", "Message Server:messageServer",
					"Messages Forwarded:forwarded", "Messages Sent:sent", "Messages Pending:pending", "Messages Filtered:filtered",
					"Messages Expired:expired", "Status:status", "Last Contact:lastContact", "Last Forward:lastForward",
					"Last Sent:lastSent", "Last Result:lastResult", "Mobile Data Service:mds", "OTA Calendar:otaCalendar",
					"IT Policy:itPolicy", "Policy Status:policyStatus" };
				foreach (string label in labels)
					Console.WriteLine(label.Split(':')[0] + ": " + Value(user, label.Split(':')[1]));
				Console.WriteLine();
			}
		else if (Option("-a") != null)
		{
			XmlElement mailbox = (XmlElement)data.SelectSingleNode("/bes/mailbox[@dn=" + Literal(Option("-a")) + "]");
			if (mailbox == null)
				throw new ArgumentException("Error Code: -4 (No mailbox " + Option("-a") + ")");
			AddUser(Server(bes), mailbox);
			Console.WriteLine("User " + mailbox.GetAttribute("name") + " added to " + bes);
		}
		else if (Option("-d") != null)
		{
			XmlElement user = User(bes, "dn", Option("-d"));
			user.ParentNode.RemoveChild(user);
			Console.WriteLine("User " + user.GetAttribute("name") + " deleted from " + bes);
		}
		else if (Option("-me") != null || Option("-md") != null)
		{
			User(bes, "dn", Option("-me") ?? Option("-md")).SetAttribute("mds", Option("-me") != null ? "Enabled" : "Disabled");
			Console.WriteLine("Mobile Data Service changed");
		}
		Console.WriteLine("BBUserAdminClient finished");
	}

	static void Line(XmlElement e, string[] fields)
	{
		string[] values = new string[fields.Length];
		for (int i = 0; i < fields.Length; i++)
			values[i] = Value(e, fields[i]);
		values[0] = e.Name == "user" ? "\"" + values[0] + "\"" : values[0];
		Console.WriteLine(String.Join(",", values));
	}

	// BES 4: -n host -p password, then -stats, -find, -add, -delete, -change, -move, -set_owner_info, -set_password,
	// -kill_handheld, -resend_service_book with -b server and -u user
	static void Run4()
	{
		if (Option("-p") != data.DocumentElement.GetAttribute("password"))
			throw new ArgumentException("Initialize succeeded\nError Code: -40 (Invalid administration password)");
		string bes = Option("-b"), name = Option("-u");
		if (Option("-stats") != null && Option("-servers") != null)
		{
			Console.WriteLine("Server name,Server status,SRP status,Users,Forwarded,Sent,Pending,Filtered,Expired,MDS,PID");
			foreach (XmlElement server in data.SelectNodes("/bes/server"))
				Line(server, ServerFields);
			return;
		}
		if (Option("-stats") != null && name == null && Option("-users") == null)
		{
			XmlElement server = Server(bes);
			Console.WriteLine("Server name,Server status,SRP status,Users,Forwarded,Sent,Pending,Filtered,Expired,MDS,PID");
			Line(server, ServerFields);
			return;
		}
		if (Option("-stats") != null || Option("-find") != null)
		{
			List<XmlElement> users = new List<XmlElement>();
			if (Option("-users") != null)
				foreach (XmlElement user in Server(bes).SelectNodes("user"))
					users.Add(user);
			else if (Option("-stats") != null)
				users.Add(User(bes, "name", name));
			else
				foreach (XmlElement user in data.SelectNodes("/bes/server/user"))
					if (user.GetAttribute("name").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
						users.Add(user);
			Console.WriteLine("User name,Mailbox,Mailbox DN,PIN,Device type,Redirection,Message server,Forwarded,Sent,Pending," +
				"Filtered,Expired,Status,Last forward time,Last sent time,Last contact time,Last result,SMTP address,MDS," +
				"OTA calendar,IT policy name,IT policy status,IT policy ID,IT policy time sent,IT policy time received," +
				"Wireless email reconciliation,Creation time,EA password expiry time,Encryption type,Service name,Owner name,Owner info");
			foreach (XmlElement user in users)
				Line(user, UserFields);
			return;
		}
		if (Option("-add") != null)
		{
			List<XmlElement> found = new List<XmlElement>();
			foreach (XmlElement mailbox in data.SelectNodes("/bes/mailbox"))
				if (mailbox.GetAttribute("name").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
					String.Equals(mailbox.GetAttribute("mailbox"), name, StringComparison.OrdinalIgnoreCase))
					found.Add(mailbox);
			if (found.Count != 1)
				throw new ArgumentException("Error Code: -10 (The user name is " + (found.Count == 0 ? "not valid" : "ambiguous") + ")");
			XmlElement user = AddUser(Server(bes), found[0]);
			user.SetAttribute("pin", Option("-pin") ?? "");
			user.SetAttribute("activationPassword", Option("-w") ?? "");
			Console.WriteLine("User " + user.GetAttribute("name") + " added to " + bes);
			return;
		}
		XmlElement target = User(bes, "name", name);
		if (Option("-delete") != null)
			target.ParentNode.RemoveChild(target);
		else if (Option("-move") != null)
		{
			if (target.GetAttribute("pin") != Option("-pin"))
				throw new ArgumentException("Error Code: -6 (PIN does not match)");
			Server(Option("-t")).AppendChild(target);
		}
		else if (Option("-set_owner_info") != null)
		{
			target.SetAttribute("ownerName", Option("-name"));
			target.SetAttribute("ownerInfo", Option("-info"));
		}
		else if (Option("-set_password") != null)
			target.SetAttribute("devicePassword", Option("-set_password"));
		else if (Option("-it_policy") != null)
		{
			if (data.SelectSingleNode("/bes/policy[@name=" + Literal(Option("-it_policy")) + "]") == null)
				throw new ArgumentException("IT policy " + Option("-it_policy") + " does not exist");
			target.SetAttribute("itPolicy", Option("-it_policy"));
			target.SetAttribute("policyStatus", "Pending");
		}
		else if (Option("-cs") != null)
			foreach (string field in new[] { "forwarded", "sent", "pending", "filtered", "expired" })
				target.SetAttribute(field, "0");
		else if (Option("-em") != null || Option("-dm") != null)
			target.SetAttribute("mds", Option("-em") != null ? "Enabled" : "Disabled");
		else if (Option("-w") != null)
		{
			target.SetAttribute("activationPassword", Option("-w"));
			target.SetAttribute("activationExpiry", Option("-wt") ?? "48");
		}
		else if (Option("-kill_handheld") != null)
			target.SetAttribute("status", "Handheld killed");
		else if (Option("-resend_service_book") == null)
			throw new ArgumentException("Invalid argument");
		Console.WriteLine("Command completed for " + target.GetAttribute("name"));
	}
}
