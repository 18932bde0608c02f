// Stand-in for the methods of the WMI providers on a managed Windows server: each method is a plain change of the
// server's data (Repository.cs), answering with the return codes WMI documents. Win32_Process Create and Terminate
// start and end real processes: on this machine as they are, on a managed server through its cmd.exe stand-in
// (Shell.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace System.Management
{
	internal delegate uint MethodRun(MethodCall call);

	internal class MethodDef
	{
		internal readonly string Class;
		internal readonly string Name;
		internal readonly string[] In;
		internal readonly string[] Out;
		internal readonly MethodRun Run;

		internal MethodDef(string cls, string name, string inParameters, string outParameters, MethodRun run)
		{
			Class = cls;
			Name = name;
			In = inParameters.Length == 0 ? new string[0] : inParameters.Split(',');
			Out = outParameters.Length == 0 ? new string[0] : outParameters.Split(',');
			Run = run;
		}
	}

	internal class MethodCall
	{
		internal WmiStore Store;
		internal XmlElement Namespace;
		internal string ClassName;
		internal XmlElement Instance;
		internal Dictionary<string, object> In;
		internal Dictionary<string, object> Out = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal object Arg(string name)
		{
			object value;
			In.TryGetValue(name, out value);
			return value;
		}

		internal string Get(string property)
		{
			return WmiStore.Attribute(Instance, property);
		}

		internal void Set(string property, object value)
		{
			foreach (XmlAttribute attribute in Instance.Attributes)
				if (String.Compare(attribute.Name, property, true) == 0)
					property = attribute.Name;
			Instance.SetAttribute(property, WmiStore.Text(value));
		}
	}

	internal static class WmiMethods
	{
		private static readonly MethodDef[] all =
		{
			new MethodDef("Win32_Service", "StartService", "", "", StartService),
			new MethodDef("Win32_Service", "StopService", "", "", StopService),
			new MethodDef("Win32_Service", "PauseService", "", "", PauseService),
			new MethodDef("Win32_Service", "ResumeService", "", "", ResumeService),
			new MethodDef("Win32_Service", "ChangeStartMode", "StartMode", "", ChangeStartMode),
			new MethodDef("Win32_Process", "GetOwner", "", "User,Domain", GetOwner),
			new MethodDef("Win32_NTEventlogFile", "ClearEventLog", "ArchiveFileName", "", ClearEventLog),
			new MethodDef("Win32_Process", "Create", "CommandLine,CurrentDirectory,ProcessStartupInformation", "ProcessId", CreateProcess),
			new MethodDef("Win32_Process", "Terminate", "Reason", "", TerminateProcess),
			new MethodDef("StdRegProv", "GetStringValue", "hDefKey,sSubKeyName,sValueName", "sValue", GetStringValue),
			new MethodDef("MetaFrame_Session", "Disconnect", "", "", DisconnectSession),
			new MethodDef("MetaFrame_Session", "Logoff", "", "", LogoffSession),
			new MethodDef("MetaFrame_Session", "Reset", "", "", ResetSession),
			new MethodDef("MetaFrame_Session", "SendMessage", "Message,Title", "", SendSessionMessage),
			new MethodDef("Win32_Share", "Create", "Path,Name,Type,MaximumAllowed,Description,Password,Access", "", CreateShare),
			new MethodDef("Win32_Share", "Delete", "", "", DeleteShare),
			new MethodDef("Win32_Share", "SetShareInfo", "MaximumAllowed,Description,Access", "", SetShareInfo),
			new MethodDef("Win32_LogicalShareSecuritySetting", "GetSecurityDescriptor", "", "Descriptor", GetSecurityDescriptor),
			new MethodDef("Win32_LogicalShareSecuritySetting", "SetSecurityDescriptor", "Descriptor", "", SetSecurityDescriptor),
			new MethodDef("MicrosoftDNS_Server", "StartScavenging", "", "", StartScavenging),
			new MethodDef("MicrosoftDNS_Cache", "ClearCache", "", "", ClearCache),
			new MethodDef("MicrosoftDNS_Zone", "ReloadZone", "", "", ReloadZone),
			new MethodDef("MicrosoftDNS_Zone", "PauseZone", "", "", PauseZone),
			new MethodDef("MicrosoftDNS_Zone", "ResumeZone", "", "", ResumeZone),
			new MethodDef("MicrosoftDNS_ResourceRecord", "CreateInstanceFromPropertyData", "DnsServerName,ContainerName,OwnerName,RecordClass,TTL", "RR", CreateRecord),
			new MethodDef("MicrosoftDNS_ResourceRecord", "Modify", "TTL", "RR", ModifyRecord),
			new MethodDef("Exchange_Link", "Freeze", "", "", FreezeLink),
			new MethodDef("Exchange_Link", "Thaw", "", "", ThawLink),
			new MethodDef("Exchange_SMTPLink", "ForceConnection", "", "", ForceConnection),
			new MethodDef("Exchange_QueuedMessage", "Freeze", "", "", FreezeMessage),
			new MethodDef("Exchange_QueuedMessage", "Thaw", "", "", ThawMessage),
			new MethodDef("Exchange_QueuedMessage", "DeleteNDR", "", "", DeleteMessageNDR),
			new MethodDef("Exchange_QueuedMessage", "DeleteNoNDR", "", "", DeleteMessageNoNDR)
		};

		internal static List<MethodDef> Of(string className)
		{
			List<MethodDef> methods = new List<MethodDef>();
			foreach (MethodDef method in all)
				if (String.Compare(method.Class, className, true) == 0)
					methods.Add(method);
			return methods;
		}

		// 14: the service is disabled; 10: it already runs.
		private static uint StartService(MethodCall call)
		{
			if (call.Get("StartMode") == "Disabled")
				return 14;
			if (call.Get("State") != "Stopped")
				return 10;
			call.Set("State", "Running");
			call.Set("Started", true);
			return 0;
		}

		// 5: the service cannot accept the control now (it is stopped, or does not accept a stop).
		private static uint StopService(MethodCall call)
		{
			if (call.Get("State") == "Stopped" || call.Get("AcceptStop") == "false")
				return 5;
			call.Set("State", "Stopped");
			call.Set("Started", false);
			return 0;
		}

		// 5: the service is not running, or does not accept a pause.
		private static uint PauseService(MethodCall call)
		{
			if (call.Get("State") != "Running" || call.Get("AcceptPause") == "false")
				return 5;
			call.Set("State", "Paused");
			return 0;
		}

		// 5: the service is not paused.
		private static uint ResumeService(MethodCall call)
		{
			if (call.Get("State") != "Paused")
				return 5;
			call.Set("State", "Running");
			return 0;
		}

		// 21: not a start mode; the property holds Auto where the method takes Automatic.
		private static uint ChangeStartMode(MethodCall call)
		{
			string mode = call.Arg("StartMode") as string;
			if (Array.IndexOf(new string[] { "Boot", "System", "Automatic", "Manual", "Disabled" }, mode) < 0)
				return 21;
			call.Set("StartMode", mode == "Automatic" ? "Auto" : mode);
			return 0;
		}

		// 2: the owner can't be told (a process of this machine, or one without an Owner "DOMAIN\User" in the data).
		private static uint GetOwner(MethodCall call)
		{
			string owner = call.Get("Owner");
			if (owner.Length == 0)
				return 2;
			call.Out["Domain"] = owner.Substring(0, Math.Max(0, owner.IndexOf('\\')));
			call.Out["User"] = owner.Substring(owner.IndexOf('\\') + 1);
			return 0;
		}

		// Removes the log's events (Win32_NTLogEvent with its Logfile); the archive file is not written.
		private static uint ClearEventLog(MethodCall call)
		{
			foreach (XmlElement logEvent in WmiStore.Class(call.Namespace, "Win32_NTLogEvent").SelectNodes("instance"))
				if (String.Compare(WmiStore.Attribute(logEvent, "Logfile"), call.Get("LogFileName"), true) == 0)
					logEvent.ParentNode.RemoveChild(logEvent);
			call.Set("NumberOfRecords", 0);
			return 0;
		}

		// 21: no command line; 9: the program is not found (this machine).
		private static uint CreateProcess(MethodCall call)
		{
			string commandLine = (call.Arg("CommandLine") as string ?? "").Trim();
			if (commandLine.Length == 0)
				return 21;
			bool quoted = commandLine.StartsWith("\"");
			int end = quoted ? (commandLine + "\"").IndexOf('"', 1) : (commandLine + " ").IndexOf(' ');
			string program = quoted ? commandLine.Substring(1, end - 1) : commandLine.Substring(0, end);
			if (call.Store.Local)
			{
				try
				{
					ProcessStartInfo start = new ProcessStartInfo(program, commandLine.Substring(Math.Min(commandLine.Length, end + 1)));
					start.UseShellExecute = false;
					start.WorkingDirectory = call.Arg("CurrentDirectory") as string ?? "";
					call.Out["ProcessId"] = (uint)Process.Start(start).Id;
					return 0;
				}
				catch (Exception)
				{
					return 9;
				}
			}
			XmlElement processes = WmiStore.Class(call.Namespace, "Win32_Process");
			uint id = 4;
			foreach (XmlElement process in processes.SelectNodes("instance"))
				id = Math.Max(id, UInt32.Parse(WmiStore.Attribute(process, "ProcessId")) + 4);
			XmlElement created = (XmlElement)processes.AppendChild(processes.OwnerDocument.CreateElement("instance"));
			created.SetAttribute("Handle", id.ToString());
			created.SetAttribute("ProcessId", id.ToString());
			created.SetAttribute("Name", Path.GetFileName(program.Replace('\\', '/')));
			created.SetAttribute("CommandLine", commandLine);
			WmiShell.Start(call.Store, call.Namespace, commandLine, call.Arg("CurrentDirectory") as string, id);
			call.Out["ProcessId"] = id;
			return 0;
		}

		// 2: access denied (this machine's process could not be ended).
		private static uint TerminateProcess(MethodCall call)
		{
			if (!call.Store.Local)
			{
				WmiShell.Kill(UInt32.Parse(call.Get("ProcessId")));
				RemoveWhere(call.Store.Namespace("root\\Citrix"), "MetaFrame_Process", "ProcessID", call.Get("ProcessId"));
				call.Instance.ParentNode.RemoveChild(call.Instance);
				return 0;
			}
			try
			{
				Process.GetProcessById(Int32.Parse(call.Get("ProcessId"))).Kill();
				return 0;
			}
			catch (Exception)
			{
				return 2;
			}
		}

		// Citrix sessions: states as Terminal Services numbers them (0 active, 1 connected, 4 disconnected); 1: the
		// session is not in a state for the method.
		private static uint DisconnectSession(MethodCall call)
		{
			if (call.Get("SessionState") != "0")
				return 1;
			call.Set("SessionState", 4);
			return 0;
		}

		// A session without a user has nobody to log off.
		private static uint LogoffSession(MethodCall call)
		{
			return call.Get("SessionUser").Contains("UserName=\"\"") ? 1 : ResetSession(call);
		}

		// Ends the session with its applications and processes (on the server too).
		private static uint ResetSession(MethodCall call)
		{
			string id = call.Get("SessionID");
			foreach (XmlElement process in WmiStore.Class(call.Namespace, "MetaFrame_Process").SelectNodes("instance"))
				if (WmiStore.Attribute(process, "SessionID") == id)
					RemoveWhere(call.Store.Namespace("root\\cimv2"), "Win32_Process", "ProcessId", WmiStore.Attribute(process, "ProcessID"));
			RemoveWhere(call.Namespace, "MetaFrame_Process", "SessionID", id);
			RemoveWhere(call.Namespace, "MetaFrame_AppsInSession", "Antecedent", call.Store.PathOf(call.Namespace, WmiStore.Class(call.Namespace, "MetaFrame_Session"), call.Instance));
			call.Instance.ParentNode.RemoveChild(call.Instance);
			return 0;
		}

		// The message is kept on the session (the last one); only a session with a client shows it.
		private static uint SendSessionMessage(MethodCall call)
		{
			if (call.Get("SessionState") != "0" && call.Get("SessionState") != "1")
				return 1;
			call.Set("MessageTitle", call.Arg("Title"));
			call.Set("Message", call.Arg("Message"));
			return 0;
		}

		// Shares: a share has a Win32_LogicalShareSecuritySetting of its name, joined by Win32_SecuritySettingOfLogicalShare,
		// whose DACL holds "SID,AceType,AccessMask,AceFlags" entries separated by '|'. A new share without a descriptor
		// gives Everyone read access. 22: the share exists; 24: no such disk; 21: no name or path.
		private static uint CreateShare(MethodCall call)
		{
			string name = call.Arg("Name") as string, path = call.Arg("Path") as string;
			XmlElement shares = WmiStore.Class(call.Namespace, "Win32_Share");
			if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(path))
				return 21;
			foreach (XmlElement share in shares.SelectNodes("instance"))
				if (String.Compare(WmiStore.Attribute(share, "Name"), name, true) == 0)
					return 22;
			bool disk = false;
			foreach (XmlElement drive in WmiStore.Class(call.Namespace, "Win32_LogicalDisk").SelectNodes("instance"))
				disk |= path.StartsWith(WmiStore.Attribute(drive, "DeviceID") + "\\", StringComparison.OrdinalIgnoreCase);
			if (!disk)
				return 24;
			call.Instance = (XmlElement)shares.AppendChild(shares.OwnerDocument.CreateElement("instance"));
			foreach (string property in new string[] { "Name", "Path", "Type", "Description", "MaximumAllowed" })
				if (call.Arg(property) != null)
					call.Set(property, call.Arg(property));
			XmlElement settings = WmiStore.Class(call.Namespace, "Win32_LogicalShareSecuritySetting");
			XmlElement setting = (XmlElement)settings.AppendChild(settings.OwnerDocument.CreateElement("instance"));
			setting.SetAttribute("Name", name);
			setting.SetAttribute("ControlFlags", "32772");
			setting.SetAttribute("DACL", "S-1-1-0,0,1179817,0");
			XmlElement links = WmiStore.Class(call.Namespace, "Win32_SecuritySettingOfLogicalShare");
			XmlElement link = (XmlElement)links.AppendChild(links.OwnerDocument.CreateElement("instance"));
			link.SetAttribute("Element", call.Store.PathOf(call.Namespace, shares, call.Instance));
			link.SetAttribute("Setting", call.Store.PathOf(call.Namespace, settings, setting));
			if (call.Arg("Access") != null)
				WriteDescriptor(call.Namespace, setting, (ManagementBaseObject)call.Arg("Access"));
			return 0;
		}

		private static uint DeleteShare(MethodCall call)
		{
			RemoveWhere(call.Namespace, "Win32_SecuritySettingOfLogicalShare", "Element", call.Store.PathOf(call.Namespace, (XmlElement)call.Instance.ParentNode, call.Instance));
			RemoveWhere(call.Namespace, "Win32_LogicalShareSecuritySetting", "Name", call.Get("Name"));
			call.Instance.ParentNode.RemoveChild(call.Instance);
			return 0;
		}

		// No maximum: any number of users.
		private static uint SetShareInfo(MethodCall call)
		{
			if (call.Arg("MaximumAllowed") == null)
				call.Instance.RemoveAttribute("MaximumAllowed");
			else
				call.Set("MaximumAllowed", call.Arg("MaximumAllowed"));
			call.Set("Description", call.Arg("Description") ?? "");
			foreach (XmlElement setting in WmiStore.Class(call.Namespace, "Win32_LogicalShareSecuritySetting").SelectNodes("instance"))
				if (call.Arg("Access") != null && WmiStore.Attribute(setting, "Name") == call.Get("Name"))
					WriteDescriptor(call.Namespace, setting, (ManagementBaseObject)call.Arg("Access"));
			return 0;
		}

		// The descriptor: Win32_SecurityDescriptor with its DACL of Win32_ACE, each with a Win32_Trustee told by Win32_SID.
		private static uint GetSecurityDescriptor(MethodCall call)
		{
			ManagementBaseObject descriptor = new ManagementBaseObject("Win32_SecurityDescriptor");
			descriptor["ControlFlags"] = UInt32.Parse(call.Get("ControlFlags"));
			List<ManagementBaseObject> dacl = new List<ManagementBaseObject>();
			foreach (string entry in call.Get("DACL").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] fields = entry.Split(',');
				ManagementBaseObject trustee = new ManagementBaseObject("Win32_Trustee");
				trustee["SIDString"] = fields[0];
				foreach (XmlElement sid in WmiStore.Class(call.Namespace, "Win32_SID").SelectNodes("instance"))
					if (WmiStore.Attribute(sid, "SID") == fields[0])
					{
						trustee["Name"] = WmiStore.Attribute(sid, "AccountName");
						string domain = WmiStore.Attribute(sid, "ReferencedDomainName");
						trustee["Domain"] = domain.Length == 0 ? null : domain;
						trustee["SID"] = WmiStore.Read(WmiStore.Class(call.Namespace, "Win32_SID"), sid)["BinaryRepresentation"];
					}
				ManagementBaseObject ace = new ManagementBaseObject("Win32_ACE");
				ace["AceType"] = UInt32.Parse(fields[1]);
				ace["AccessMask"] = UInt32.Parse(fields[2]);
				ace["AceFlags"] = UInt32.Parse(fields[3]);
				ace["Trustee"] = trustee;
				dacl.Add(ace);
			}
			descriptor["DACL"] = dacl.ToArray();
			call.Out["Descriptor"] = descriptor;
			return 0;
		}

		// 1332: a trustee whose SID the server does not know.
		private static uint SetSecurityDescriptor(MethodCall call)
		{
			return WriteDescriptor(call.Namespace, call.Instance, (ManagementBaseObject)call.Arg("Descriptor"));
		}

		private static uint WriteDescriptor(XmlElement ns, XmlElement setting, ManagementBaseObject descriptor)
		{
			List<string> dacl = new List<string>();
			foreach (ManagementBaseObject ace in (ManagementBaseObject[])descriptor["DACL"] ?? new ManagementBaseObject[0])
			{
				ManagementBaseObject trustee = (ManagementBaseObject)ace["Trustee"];
				string sid = trustee == null ? null : trustee["SIDString"] as string;
				foreach (XmlElement known in WmiStore.Class(ns, "Win32_SID").SelectNodes("instance"))
					if (sid == null && trustee != null && trustee["SID"] != null && WmiStore.Attribute(known, "BinaryRepresentation") == WmiStore.Text(trustee["SID"]))
						sid = WmiStore.Attribute(known, "SID");
				if (sid == null)
					return 1332;
				dacl.Add(sid + "," + Convert.ToUInt32(ace["AceType"]) + "," + Convert.ToUInt32(ace["AccessMask"] ?? 0) + "," + Convert.ToUInt32(ace["AceFlags"] ?? 0));
			}
			setting.SetAttribute("DACL", String.Join("|", dacl.ToArray()));
			if (descriptor["ControlFlags"] != null)
				setting.SetAttribute("ControlFlags", Convert.ToUInt32(descriptor["ControlFlags"]).ToString());
			return 0;
		}

		// DNS: a record's data, in the order of its text representation ("<owner> IN <type> <data>").
		private static readonly string[][] RecordData =
		{
			new string[] { "MicrosoftDNS_AType", "A", "IPAddress" },
			new string[] { "MicrosoftDNS_CNAMEType", "CNAME", "PrimaryName" },
			new string[] { "MicrosoftDNS_MXType", "MX", "Preference", "MailExchange" },
			new string[] { "MicrosoftDNS_PTRType", "PTR", "PTRDomainName" },
			new string[] { "MicrosoftDNS_NSType", "NS", "NSHost" },
			new string[] { "MicrosoftDNS_SOAType", "SOA", "PrimaryServer", "ResponsibleParty", "SerialNumber", "RefreshInterval", "RetryDelay", "ExpireLimit", "MinimumTTL" }
		};

		// Removes the dynamic records (Timestamp: hours since 1601, 0 for a static record) not refreshed for seven days.
		private static uint StartScavenging(MethodCall call)
		{
			double now = (DateTime.UtcNow - new DateTime(1601, 1, 1)).TotalHours;
			foreach (XmlElement cls in WmiStore.Classes(call.Namespace, "MicrosoftDNS_ResourceRecord"))
				foreach (XmlElement record in cls.SelectNodes("instance"))
				{
					uint stamp;
					if (UInt32.TryParse(WmiStore.Attribute(record, "Timestamp"), out stamp) && stamp > 0 && stamp + 7 * 24 < now)
						cls.RemoveChild(record);
				}
			return 0;
		}

		private static uint ClearCache(MethodCall call)
		{
			foreach (XmlElement cls in WmiStore.Classes(call.Namespace, "MicrosoftDNS_ResourceRecord"))
				RemoveWhere(call.Namespace, cls.GetAttribute("name"), "ContainerName", call.Get("ContainerName"));
			return 0;
		}

		// The data file is the zone's database: it holds nothing else to reload.
		private static uint ReloadZone(MethodCall call)
		{
			return 0;
		}

		private static uint PauseZone(MethodCall call)
		{
			call.Set("Paused", true);
			return 0;
		}

		private static uint ResumeZone(MethodCall call)
		{
			call.Set("Paused", false);
			return 0;
		}

		// 9501: a record class the data does not know; 9709: the record exists.
		private static uint CreateRecord(MethodCall call)
		{
			XmlElement cls = WmiStore.Class(call.Namespace, call.ClassName);
			if (cls == null || Data(call.ClassName) == null)
				return 9501;
			call.Instance = call.Namespace.OwnerDocument.CreateElement("instance");
			foreach (string name in new string[] { "DnsServerName", "ContainerName", "OwnerName", "TTL" })
				if (call.Arg(name) != null)
					call.Set(name, call.Arg(name));
			call.Set("Timestamp", 0);
			ModifyRecord(call);
			foreach (XmlElement record in cls.SelectNodes("instance"))
				if (WmiStore.Attribute(record, "TextRepresentation") == call.Get("TextRepresentation"))
					return 9709;
			cls.AppendChild(call.Instance);
			call.Out["RR"] = call.Store.PathOf(call.Namespace, cls, call.Instance);
			return 0;
		}

		// Takes the record's data given (and TTL), then writes its text representation anew.
		private static uint ModifyRecord(MethodCall call)
		{
			string className = call.Instance.ParentNode == null ? call.ClassName : ((XmlElement)call.Instance.ParentNode).GetAttribute("name");
			string[] data = Data(className);
			List<string> text = new List<string>(new string[] { call.Get("OwnerName"), "IN", data[1] });
			for (int i = 2; i < data.Length; i++)
			{
				if (call.Arg(data[i]) != null)
					call.Set(data[i], call.Arg(data[i]));
				text.Add(call.Get(data[i]));
			}
			if (call.Arg("TTL") != null)
				call.Set("TTL", call.Arg("TTL"));
			call.Set("TextRepresentation", String.Join(" ", text.ToArray()));
			return 0;
		}

		private static string[] Data(string className)
		{
			foreach (string[] data in RecordData)
				if (String.Compare(data[0], className, true) == 0)
					return data;
			return null;
		}

		private static void RemoveWhere(XmlElement ns, string className, string property, string value)
		{
			XmlElement cls = ns == null ? null : WmiStore.Class(ns, className);
			foreach (XmlElement instance in cls == null ? new XmlElement[0] : (IEnumerable)cls.SelectNodes("instance"))
				if (WmiStore.Attribute(instance, property) == value)
					instance.ParentNode.RemoveChild(instance);
		}

		// Exchange: Exchange_Link (root\MicrosoftExchangeV2) and ExchangeLink (root\cimv2\Applications\Exchange) show the
		// same link, found by its name (null: the local delivery link), which counts its messages and their size.
		private static XmlElement LinkView(MethodCall call, string linkName)
		{
			XmlElement ns = call.Store.Namespace(@"root\cimv2\Applications\Exchange");
			XmlElement cls = ns == null ? null : WmiStore.Class(ns, "ExchangeLink");
			foreach (XmlElement link in cls == null ? new XmlElement[0] : (IEnumerable)cls.SelectNodes("instance"))
				if (linkName == null ? WmiStore.Attribute(link, "TypeLocalDelivery") == "true" : String.Compare(WmiStore.Attribute(link, "LinkName"), linkName, true) == 0)
					return link;
			return null;
		}

		private static uint FreezeLink(MethodCall call)
		{
			return FreezeLink(call, true);
		}

		private static uint ThawLink(MethodCall call)
		{
			return FreezeLink(call, false);
		}

		private static uint FreezeLink(MethodCall call, bool frozen)
		{
			call.Set("StateFrozen", frozen);
			XmlElement view = LinkView(call, call.Get("LinkName"));
			if (view != null)
				view.SetAttribute("StateFrozen", WmiStore.Text(frozen));
			return 0;
		}

		private static uint ForceConnection(MethodCall call)
		{
			call.Set("StateRetry", false);
			call.Set("StateActive", true);
			return 0;
		}

		private static uint FreezeMessage(MethodCall call)
		{
			call.Set("StateFrozen", true);
			return 0;
		}

		private static uint ThawMessage(MethodCall call)
		{
			call.Set("StateFrozen", false);
			return 0;
		}

		// With an NDR, the report to the sender waits in the local delivery link.
		private static uint DeleteMessageNDR(MethodCall call)
		{
			CountMessage(LinkView(call, null), 1, 0);
			return DeleteMessageNoNDR(call);
		}

		private static uint DeleteMessageNoNDR(MethodCall call)
		{
			long size;
			Int64.TryParse(call.Get("Size"), out size);
			CountMessage(LinkView(call, call.Get("LinkName")), -1, -size);
			call.Instance.ParentNode.RemoveChild(call.Instance);
			return 0;
		}

		private static void CountMessage(XmlElement link, int count, long size)
		{
			if (link == null)
				return;
			link.SetAttribute("NumberOfMessages", (Int64.Parse(WmiStore.Attribute(link, "NumberOfMessages")) + count).ToString());
			link.SetAttribute("SizeOfQueue", (Int64.Parse(WmiStore.Attribute(link, "SizeOfQueue")) + size).ToString());
		}

		// 2: no such key or value.
		private static uint GetStringValue(MethodCall call)
		{
			string[] hives = { "HKCR", "HKCU", "HKLM", "HKU", "", "HKCC" };
			uint hive = (call.Arg("hDefKey") == null ? 0x80000002 : Convert.ToUInt32(call.Arg("hDefKey"))) - 0x80000000;
			if (hive >= hives.Length)
				return 2;
			string path = hives[hive] + "\\" + call.Arg("sSubKeyName");
			foreach (XmlElement key in call.Namespace.SelectNodes("key"))
				if (String.Compare(key.GetAttribute("path"), path, true) == 0)
					foreach (XmlElement value in key.SelectNodes("value"))
						if (String.Compare(value.GetAttribute("name"), call.Arg("sValueName") as string, true) == 0)
						{
							call.Out["sValue"] = value.InnerText;
							return 0;
						}
			return 2;
		}
	}
}
