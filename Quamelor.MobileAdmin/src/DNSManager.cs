/*
 * Serves the DNS pages of a mobile admin site by reading and changing a Microsoft DNS server
 * through WMI, and answers every request with an XML list, form, popup or multipart document. Each
 * page handler is wrapped in a MobileAdminCommand and linked through CreateUrl, so navigation runs
 * from the service home page to zone lists, then into zones and domains, and down to single
 * records. Zones and domains are located again on each request from the "name", "container" and
 * "dnssrv" query values, and records from "container", "dnssrv" and "tr" (their
 * TextRepresentation). Every change goes through a WMI method call or Put, is written to the audit
 * log, and returns a popup that points back to the page to show next.
 */
using System;
using System.Collections;
using System.Management;
using System.Net;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Pages for one DNS server, built on the WMI page base that supplies scope, the request and
	/// the document helpers.
	/// </summary>
	public class DNSManager : WMIPage
	{
		/// <summary>
		/// wmiApp is assigned before base dispatch runs, so it is already set for whatever handler
		/// that dispatch invokes.
		/// </summary>
		protected override void DispatchMethod()
		{
			wmiApp = "MicrosoftDNS";
			base.DispatchMethod();
		}
		
		/// <summary>
		/// Probes for the MicrosoftDNS_Server object first; if the namespace cannot be queried the
		/// page becomes an HTTP 400 popup that leads back to the server home page instead of a
		/// menu.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			XmlList list = new XmlList(GetLocalString("Main Title", ServerName));
			
			ManagementObject dnsServer = null;
			try
			{
				// The status flag and code are set before the lookup, so they keep these values if
				// the fetch succeeds, and the flag is cleared only in the catch block.
				serviceHandleStatus = true;
				serviceHandleStatusCode = ManagementStatus.InvalidNamespace;
				dnsServer = GetManagementObject("MicrosoftDNS_Server");
			}
			catch (ManagementException)
			{
				serviceHandleStatus = false;
				Response.StatusCode = 400;
				return new XmlPopup(GetLocalString("DNS Namespace Not Found"), ServerHomePage);
			}
			
			list.AddLink(GetLocalString("Properties"),
				CreateUrl(new MobileAdminCommand(ServerInterfaces)));
			
			list.AddItem(GetLocalString("Forward Lookup Zones"),
				CreateUrl(new MobileAdminCommand(ForwardLookupZones)));
			
			list.AddItem(GetLocalString("Reverse Lookup Zones"),
				CreateUrl(new MobileAdminCommand(ReverseLookupZones)));
			
			list.AddPost(GetLocalString("Clear Cache"), 
				CreateUrl(new MobileAdminCommand(ClearServerCache)),
				"command=clear");
		
			// Scavenge is offered only when the server's WMI class exposes a StartScavenging
			// method; the loop stops at the first match, so the item is added at most once.
			ManagementClass wmiserver = new ManagementClass(scope, dnsServer.ClassPath, new ObjectGetOptions());
			foreach (MethodData md in wmiserver.Methods)
			{
				if (md.Name == "StartScavenging")
				{
					list.AddPost(
						GetLocalString("Scavenge"), 
						CreateUrl(new MobileAdminCommand(ScavengeRecords)),
						"command=scavenge", GetLocalString("Scavenge Confirm", ServerName));
					break;
				}
			}
			
			list.AddBack(GetLocalString("Back"), ServerHomePage);
			
			return list;
		}
		// end method DisplayServiceHomePage
		
		
		private MobileAdminDocument ClearServerCache()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");
			ManagementObjectCollection coll = dnsServer.GetRelated("MicrosoftDNS_Cache");
			
			foreach(ManagementObject c in coll)
			{
				c.InvokeMethod("ClearCache", new object[0]);
			}

			LogAudit("Cleared server cache");

			return new XmlPopup(GetLocalString("Cache Cleared"), ServiceHomePage);
		}
		// end method ClearServerCache
			
		
		private MobileAdminDocument ScavengeRecords()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");
			
			ManagementBaseObject param = dnsServer.GetMethodParameters("StartScavenging");
			dnsServer.InvokeMethod("StartScavenging", param, null);

			LogAudit("Started scavenging of stale records");

			return new XmlPopup(GetLocalString("Started Scavenging"), ServiceHomePage);
		}
		// end method ScavengeRecords
			
		
		private MobileAdminDocument ServerInterfaces()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");
			
			MultipartDocument multiDoc = null;
			
			if (IsPost())
			{
				// Choosing "all" writes a null ListenAddresses, which the display code below reads
				// back as "Listen All".
				if (Request.Form[GetLocalString("Listen On")] == "all")
				{
					dnsServer["ListenAddresses"] = null;
					dnsServer.Put();
				}
				else
				{              
					string[] ipList = Request.Form[GetLocalString("IP Addresses")].Split(',');
					for (int i = 0; i < ipList.Length; i++)
					{    
						ipList[i] = ipList[i].Trim();
						try
						{
							if (ipList[i].Length == 0)
							{
								Response.StatusCode = 400;
								return new XmlPopup(GetLocalString("IP Address Missing Error"), 
									CreateUrl(new MobileAdminCommand(ServerInterfaces)));
							}
							// The parse only validates; the trimmed strings, not parsed addresses,
							// are what gets stored.
							IPAddress.Parse(ipList[i]);
						}
						catch (System.FormatException)
						{
							Response.StatusCode = 400;
							return new XmlPopup(GetLocalString("IP Address Format Error", ipList[i]), 
								CreateUrl(new MobileAdminCommand(ServerInterfaces)));
						}
					}
				
					dnsServer["ListenAddresses"] = ipList;
					dnsServer.Put();
				}
				LogAudit("Changed server addresses");
			
				multiDoc = new MultipartDocument();
				XmlPopup popup = new XmlPopup(GetLocalString("Saved Changes"), 
					CreateUrl(new MobileAdminCommand(ServerInterfaces)));
				multiDoc.AddDocument(popup, "text/xml", null);
			}
		
			XmlForm form = new XmlForm(GetLocalString("Server Interfaces"));
		
			// Read back after any Put above, so the form shows the saved state.
			string[] ipAddresses = (string[])dnsServer["ListenAddresses"];

			// Index into the two options below: 0 when no addresses are set (listen on all), 1
			// otherwise.
			int listenOnSelection = (ipAddresses == null ? 0 : 1);
			form.AddSelect(GetLocalString("Listen On"), 
				new string[] { GetLocalString("Listen All"), GetLocalString("Listen Some") }, 
				new string[] { "all", "some" },
				listenOnSelection);
			
			form.AddBack(GetLocalString("Back"), ServiceHomePage);

			string list = "";
			if (ipAddresses != null)
			{
				for (int i = 0; i < ipAddresses.Length; i++)
				{
					list += ipAddresses[i];
					if (i < ipAddresses.Length - 1)
						list += ", ";
				}
			}
			form.AddTextfield(GetLocalString("IP Addresses"), list, false);
			form.AddSubmit(GetLocalString("Save"));

			if (multiDoc != null)
			{
				multiDoc.AddDocument(form, "text/xml", CreateUrl(new MobileAdminCommand(ServerInterfaces)));
				return multiDoc;
			}

			return form;
		}
		// end method ServerInterfaces
		

		private MobileAdminDocument ForwardLookupZones()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");
			
			XmlList list = new XmlList(GetLocalString("Forward Lookup Zones"));
			
			ManagementObjectCollection coll = dnsServer.GetRelated();
			foreach(ManagementObject zone in coll)
			{
				if (zone.ClassPath.ClassName == "MicrosoftDNS_Zone" && ! (bool) zone["Reverse"])
				{
					// The three query values written here are the ones GetDNSZone reads back when
					// the Zone page opens.
					string url = CreateUrl(new MobileAdminCommand(Zone),
						"container", (string) zone["ContainerName"], 
						"dnssrv", (string) zone["DnsServerName"],
						"name", (string) zone["Name"]);
					
					list.AddItem((string) zone["Name"], url);
				}
			}
			
			list.AddBack(GetLocalString("Back"), ServiceHomePage);
			
			return list;
		}
		// end method ForwardLookupZones
		
		
		private string GetReverseZoneDisplayName(string zoneName, out string prefix)
		{
			string zoneDisplayName = "";
			prefix = null;

			int index = zoneName.IndexOf(".in-addr.arpa");
			if (index > 0)
			{
				string ipBase = zoneName.Substring(0, index);
				
				string[] parts = ipBase.Split('.');
				// The labels of a reverse zone are stored lowest octet first, so walking them
				// backwards restores normal address order.
				for(int i = parts.Length - 1; i >= 0; i--)
				{
					zoneDisplayName += parts[i] + ".";
				}
				
				// The prefix is captured before the "x" placeholders are added, so callers can add
				// a record's own label to it and form a full address.
				prefix = zoneDisplayName;

				// Pads the address out to four octets, with a dot between placeholders but none
				// after the last.
				for (int i = parts.Length; i < 4; i++)
				{
					zoneDisplayName += "x";
					if (i < 3)
					{
						zoneDisplayName += ".";
					}
				}
			}

			return zoneDisplayName;
		}
		// end method GetReverseZoneDisplayName


		private MobileAdminDocument ReverseLookupZones()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");

			XmlList list = new XmlList(GetLocalString("Reverse Lookup Zones"));
			
			ManagementObjectCollection coll = dnsServer.GetRelated();
			foreach(ManagementObject zone in coll)
			{
				if (zone.ClassPath.ClassName == "MicrosoftDNS_Zone" && (bool) zone["Reverse"] && !(bool) zone["AutoCreated"])
				{
					string url = CreateUrl(new MobileAdminCommand(Zone),
						"container", (string) zone["ContainerName"], 
						"dnssrv", (string) zone["DnsServerName"],
						"name", (string) zone["Name"]);
					// Only the display name is used here; the prefix is discarded.
					string displayName = GetReverseZoneDisplayName((string) zone["Name"], out string prefix);

					list.AddItem(displayName, url);
				}
			}
			
			list.AddBack(GetLocalString("Back"), ServiceHomePage);
			
			return list;
		}
		// end method ReverseLookupZones
		
		
		private MobileAdminDocument RootHints()
		{
			ManagementObject dnsServer = GetManagementObject("MicrosoftDNS_Server");

			XmlList list = new XmlList(GetLocalString("Root Hints"));
			
			ManagementObjectCollection roots = dnsServer.GetRelated("MicrosoftDNS_RootHints");
			
			foreach(ManagementObject root in roots)
			{
				ManagementObjectCollection resRecs = root.GetRelated("MicrosoftDNS_ResourceRecord",
					"MicrosoftDNS_DomainResourceRecordContainment", null, null, null, null, false, null);
				
				foreach (ManagementObject rootHintRecs in resRecs)
				{
					list.AddItem((string) rootHintRecs["OwnerName"]);
				}

				ManagementObjectCollection domainRecs = root.GetRelated("MicrosoftDNS_Domain",
					"MicrosoftDNS_DomainDomainContainment", null, null, null, null, false, null);
				
				foreach (ManagementObject domain in domainRecs)
				{
					list.AddItem((string) domain["Name"]);
				}
			}
			
			return list;
		}
		// end method RootHints
		
		
		private XmlList GetChildren(ManagementObject parentDomain)
		{
			string name = (string) parentDomain["Name"];
			string prefix = null;
			
			bool reverse = false;
			// For reverse zones the title becomes the address pattern, and prefix is kept so
			// record labels can be shown as full addresses below.
			if (parentDomain.ClassPath.ClassName == "MicrosoftDNS_Zone" && (bool) parentDomain["Reverse"])
			{
				reverse = true;
				name = GetReverseZoneDisplayName(name, out prefix);
			}

			XmlList list = new XmlList(name, true, Request, 40, true);
			
			// With the GroupComponent role the query returns the domains contained in this one,
			// that is, its children.
			ManagementObjectCollection domains = parentDomain.GetRelated("MicrosoftDNS_Domain",
				"MicrosoftDNS_DomainDomainContainment", null, null, null, "GroupComponent", false, null);
			foreach (ManagementObject domain in domains)
			{
				string text = (string) domain["Name"];
				// Shows only the child's first label; "mail.example.com" is shown as "mail".
				text = text.Substring(0, text.IndexOf("."));
				list.AddItem(text, GetDomainUrl(domain), "folder.png");
			}
			
			string parentDomainName = (string) parentDomain["Name"];
			string parentContainerName = (string) parentDomain["ContainerName"];

			// Fetches every record in the whole zone container; the loop below keeps only those
			// owned by this node or by a direct child name.
			ManagementObjectCollection records = GetManagementObjectSet("select * from MicrosoftDNS_ResourceRecord where " + 
				"ContainerName='" + EscapeWqlValue(parentContainerName) + "'");

			foreach (ManagementObject record in records)
			{
				string ownerName = (string) record["OwnerName"];

				bool ok = true;
				// A record owned by the node itself (such as the zone's own SOA or NS) gets the
				// localized "Same As Owner" label instead of a name.
				if (ownerName == parentDomainName)
				{
					ownerName = GetLocalString("Same As Owner");
				}
				else
				{
					string parent = ownerName.Substring(ownerName.IndexOf(".") + 1);
					if (parent == parentDomainName)
					{
						ownerName = ownerName.Substring(0, ownerName.IndexOf("."));
						if (reverse)
							ownerName = prefix + ownerName;
					}
					else ok = false;
				}

				if (ok)
				{
					// The record type is added in brackets, with its WMI class name passed through
					// the localization lookup, for example "www [A]".
					ownerName += " [" + GetLocalString(record.ClassPath.ClassName) + "]";
			
					list.AddItem(ownerName, GetRecordUrl(record));
				}
			}
			
			list.AddLink(GetLocalString("Add Record"), CreateUrl(new MobileAdminCommand(CreateRecord), 
				"container", (string) parentDomain["ContainerName"],
				"dnssrv", (string) parentDomain["DnsServerName"],
				"name", (string) parentDomain["Name"]));
			
			// Back goes to the forward or reverse zone list for zones. For plain domains it goes
			// to the containing domain, or to the service home page when no container is found.
			if (parentDomain.ClassPath.ClassName == "MicrosoftDNS_Zone")
			{
				if ((bool) parentDomain["Reverse"])
					list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ReverseLookupZones)));
				else
					list.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(ForwardLookupZones)));
			}
			else
			{
				// The PartComponent role reverses the containment query used for children, so it
				// returns the domain that holds this one; only the first result is used.
				ManagementObjectCollection coll = parentDomain.GetRelated("MicrosoftDNS_Domain",
					"MicrosoftDNS_DomainDomainContainment", null, null, null, "PartComponent", false, null);
				
				IEnumerator enumerator = coll.GetEnumerator();
				if (enumerator.MoveNext())
				{
					ManagementObject obj = (ManagementObject) enumerator.Current;
			
					list.AddBack(GetLocalString("Back"), GetDomainUrl(obj));
				}
				else
				{
					list.AddBack(GetLocalString("Back"), ServiceHomePage);
				}
			}
			
			return list;
		}
		// end method GetChildren
		
		
		private string GetCreateRecordUrl(string type)
		{
			return CreateUrl(new MobileAdminCommand(CreateRecordDetails),
				"container", Request.QueryString["container"],
				"dnssrv", Request.QueryString["dnssrv"],
				"name", Request.QueryString["name"],
				"type", type);
		}
		// end method GetCreateRecordUrl
		
		
		private MobileAdminDocument CreateRecord()
		{
			XmlList list = new XmlList(GetLocalString("Create Record Type"));
			
			list.AddItem(GetLocalString("MicrosoftDNS_AType"),
				GetCreateRecordUrl("MicrosoftDNS_AType"));
			list.AddItem(GetLocalString("MicrosoftDNS_CNAMEType"),
				GetCreateRecordUrl("MicrosoftDNS_CNAMEType"));
			list.AddItem(GetLocalString("MicrosoftDNS_MXType"),
				GetCreateRecordUrl("MicrosoftDNS_MXType"));
			list.AddItem(GetLocalString("MicrosoftDNS_PTRType"),
				GetCreateRecordUrl("MicrosoftDNS_PTRType"));
			
			ManagementObject parent = GetDNSDomain();
			
			list.AddBack(GetLocalString("Back"), GetDomainUrl(parent));
			
			return list;
		}
		// end method CreateRecord
		
		
		private MobileAdminDocument CreateRecordDetails()
		{
			if (IsPost())
			{
				return DoCreateRecord();
			}
			
			string type = Request.QueryString["type"];
			
			XmlForm form = new XmlForm(GetLocalString("Create Record Title", GetLocalString(type)));
			
			form.AddLabel(GetLocalString("Create Record Title", GetLocalString(type)));

			// An unrecognized type falls through with no fields, so the form shows only its label
			// and Save.
			switch (type)
			{
				case "MicrosoftDNS_AType":
					form.AddTextfield(GetLocalString("Host Create"), "", false);
					form.AddTextfield(GetLocalString("IP Address"), "", true);
					break;
				case "MicrosoftDNS_CNAMEType":
					form.AddTextfield(GetLocalString("CNAME Alias Name"), "", false);
					form.AddTextfield(GetLocalString("CNAME Primary Host Name"), "", true);
					break;
				case "MicrosoftDNS_MXType":
					form.AddTextfield(GetLocalString("Host Create"), "", false);
					form.AddTextfield(GetLocalString("MX Mail Server Name"), "", true);
					// MX priority starts at 10.
					form.AddNumeric(GetLocalString("MX Priority"), 10, true);
					break;
				case "MicrosoftDNS_PTRType":
					form.AddTextfield(GetLocalString("PTR Host IP"), "", false);
					form.AddTextfield(GetLocalString("PTR Host Name"), "", true);
					break;
					
			}
			
			form.AddSubmit(GetLocalString("Save"));
			
			form.AddBack(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(CreateRecord),
				"container", Request.QueryString["container"],
				"dnssrv", Request.QueryString["dnssrv"],
				"name", Request.QueryString["name"]));

			return form;
		}
		// end method CreateRecordDetails
		

		private MobileAdminDocument DoCreateRecord()
		{
			string type = Request.QueryString["type"];
			
			// The options use no context, a one-minute timeout and amended qualifiers, and the
			// class path is built directly from the request's type value.
			ManagementClass recordType = new ManagementClass(GetServerScope(),
				new ManagementPath(type), new ObjectGetOptions(null, new TimeSpan(0, 1, 0), true));
			
			ManagementBaseObject args = recordType.GetMethodParameters("CreateInstanceFromPropertyData");
			args["DnsServerName"] = Request.QueryString["dnssrv"];
			args["ContainerName"] = Request.QueryString["container"];
			
			string recordName = "";
			
			switch (Request.QueryString["type"])
			{
				case "MicrosoftDNS_AType":
					string ipAddress = FormGetString("IP Address");
					
					try
					{
						// The host name is read before the address is validated, but an invalid
						// address still returns the popup before anything is created.
						recordName = FormGetString("Host Create");
						IPAddress.Parse(ipAddress);    
						args["IPAddress"] = ipAddress;
					}
					catch (System.FormatException)
					{
						return new XmlPopup(GetLocalString("Invalid IP4 Address", ipAddress));
					}
					break;
				case "MicrosoftDNS_CNAMEType":
					recordName = FormGetString("CNAME Alias Name");
					args["PrimaryName"] = FormGetString("CNAME Primary Host Name");
					break;
				case "MicrosoftDNS_MXType":
					recordName = FormGetString("Host Create");
					args["MailExchange"] = FormGetString("MX Mail Server Name");
					args["Preference"] = FormGetInt("MX Priority");
					break;
				case "MicrosoftDNS_PTRType":
					args["PTRDomainName"] = FormGetString("PTR Host Name");
					
					string ptrHostIp = FormGetString("PTR Host IP");
					try
					{
						IPAddress ipObject = IPAddress.Parse(ptrHostIp);
						
						if (ipObject.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)	// IPv4
						{
							byte[] parts = ipObject.GetAddressBytes();
							for(int i = parts.Length - 1; i >= 0; i--)
							{
								recordName += parts[i] + ".";
							}
							recordName += "in-addr.arpa";
						}
						else if (ipObject.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)		// IPv6
						{
							// Each byte yields two labels, low nibble first. A final byte 0xAB
							// gives "b.a.", and 16 bytes give 32 labels before "ip6.arpa".
							byte[] parts = ipObject.GetAddressBytes();
							for(int i = parts.Length - 1; i >= 0; i--)
							{
								// One label per hex digit (nibble), least significant first, under "ip6.arpa".
								recordName += (parts[i] & 0xF).ToString("x") + "." + (parts[i] >> 4).ToString("x") + ".";
							}
							recordName += "ip6.arpa";
						}
					}
					catch (System.FormatException)
					{
						return new XmlPopup(GetLocalString("PTR Invalid IP", ptrHostIp));
					}

					break;
			}

			recordName = recordName.Trim();
			if (recordName.Length > 0)
			{
				if (recordName.EndsWith(Request.QueryString["container"]))
				{
					args["OwnerName"] = recordName;
				}
				else
				{
					args["OwnerName"] = recordName + "." + Request.QueryString["container"];
				}
			}
			else
			{
				args["OwnerName"] = Request.QueryString["container"];
			}

			recordType.InvokeMethod("CreateInstanceFromPropertyData", args, null);

			// The parent domain is located again from the query string so the popup can link back
			// to it and clear its cached page.
			ManagementObject dnsDomain = GetDNSDomain();
		
			LogAudit("Created new '{0}' record", GetLocalString(type));

			XmlPopup popup = new XmlPopup(GetLocalString("Created Record", GetLocalString(type)), GetDomainUrl(dnsDomain));
			popup.AddClearCache(GetDomainUrl(dnsDomain));
			return popup;
		}
		// end method DoCreateRecord
		
		
		private static string EscapeWqlValue(string value)
		{
			if (value == null)
				return null;
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
		// end method EscapeWqlValue
		
		
		private ManagementObject GetDNSDomain()
		{
			return GetManagementObject(
				"select * from MicrosoftDNS_Domain" +
				" where Name='" + EscapeWqlValue(Request.QueryString["name"]) + "'" +
				" AND ContainerName='" + EscapeWqlValue(Request.QueryString["container"]) + "'" +
				" AND DnsServerName='" + EscapeWqlValue(Request.QueryString["dnssrv"]) + "'"
			);
		}
		// end method GetDNSDomain
		
		
		private MobileAdminDocument Domain()
		{
			ManagementObject dnsDomain = GetDNSDomain();
			
			XmlList list = GetChildren(dnsDomain);
			
			return list;
		}
		// end method Domain
		

		private ManagementObject GetDNSZone()
		{
			return GetManagementObject(
				"select * from MicrosoftDNS_Zone" +
				" where Name='" + EscapeWqlValue(Request.QueryString["name"]) + "'" +
				" AND ContainerName='" + EscapeWqlValue(Request.QueryString["container"]) + "'" +
				" AND DnsServerName='" + EscapeWqlValue(Request.QueryString["dnssrv"]) + "'"
			);
		}
		// end method GetDNSZone
		

		private MobileAdminDocument Zone()
		{
			ManagementObject dnsZone = GetDNSZone();
			
			MultipartDocument multiDoc = null;
			
			if (IsPost())
			{
				string command = Request.Form["command"];
				
				// An unrecognized command runs no action and leaves multiDoc null, so only the
				// plain list is returned.
				switch (command)
				{
					case "reloadfromdb":
					{
						ManagementBaseObject reloadArgs
							= dnsZone.GetMethodParameters("ReloadZoneFromItsDatabase");
						dnsZone.InvokeMethod("ReloadZoneFromItsDatabase", reloadArgs, null);

						LogAudit("Reloaded zone '{0}' from its database", dnsZone["Name"].ToString());

						XmlPopup popup = new XmlPopup(GetLocalString("Zone Reloaded", dnsZone["Name"]));
						
						multiDoc = new MultipartDocument();
						multiDoc.AddDocument(popup, "text/xml", null);

						// The zone is fetched again after each action so that Paused and the other
						// properties shown below reflect the change.
						dnsZone = GetDNSZone();
						break;
					}
					case "reload":
					{
						ManagementBaseObject reloadArgs2
							= dnsZone.GetMethodParameters("ReloadZone");
						dnsZone.InvokeMethod("ReloadZone", reloadArgs2, null);
						
						LogAudit("Reloaded zone '{0}'", dnsZone["Name"].ToString());

						XmlPopup popup = new XmlPopup(GetLocalString("Zone Reloaded", dnsZone["Name"]));
						
						multiDoc = new MultipartDocument();
						multiDoc.AddDocument(popup, "text/xml", null);

						dnsZone = GetDNSZone();
						break;
					}
					case "pause":
					{
						ManagementBaseObject pauseArgs
							= dnsZone.GetMethodParameters("PauseZone");
						dnsZone.InvokeMethod("PauseZone", pauseArgs, null);

						LogAudit("Paused zone '{0}'", dnsZone["Name"].ToString());
				
						XmlPopup popup = new XmlPopup(GetLocalString("Zone Paused", dnsZone["Name"]));
						
						multiDoc = new MultipartDocument();
						multiDoc.AddDocument(popup, "text/xml", null);

						dnsZone = GetDNSZone();
						break;
					}
					case "resume":
					{
						ManagementBaseObject resumeArgs
							= dnsZone.GetMethodParameters("ResumeZone");
						dnsZone.InvokeMethod("ResumeZone", resumeArgs, null);

						LogAudit("Resumed zone '{0}'", dnsZone["Name"].ToString());
				
						XmlPopup popup = new XmlPopup(GetLocalString("Zone Resumed", dnsZone["Name"]));
						
						multiDoc = new MultipartDocument();
						multiDoc.AddDocument(popup, "text/xml", null);

						dnsZone = GetDNSZone();
						break;
					}
				}
			}

			XmlList list = GetChildren(dnsZone);

			ManagementClass wmizone = new ManagementClass(scope, dnsZone.ClassPath, new ObjectGetOptions());
			// At most one Reload item is added: whichever of ReloadZone or
			// ReloadZoneFromItsDatabase is met first in the class's method list, posting the
			// matching command.
			foreach (MethodData md in wmizone.Methods)
			{
				if (md.Name == "ReloadZone")
				{
					list.AddPost(
						GetLocalString("Reload Zone"), 
						GetDomainUrl(dnsZone),
						"command=reload", GetLocalString("Reload Zone Confirm", (string) dnsZone["Name"]));
					break;
				}

				if (md.Name == "ReloadZoneFromItsDatabase")
				{
					list.AddPost(
						GetLocalString("Reload Zone"), 
						GetDomainUrl(dnsZone),
						"command=reloadfromdb", GetLocalString("Reload Zone Confirm", (string) dnsZone["Name"]));
					break;
				}
			}
	
			// The button toggles on the current Paused value, so a paused zone offers Resume and a
			// running zone offers Pause.
			if ((bool) dnsZone["Paused"])
				list.AddPost(GetLocalString("Resume Zone"),
					GetDomainUrl(dnsZone),
					"command=resume");
			else
				list.AddPost(GetLocalString("Pause Zone"),
					GetDomainUrl(dnsZone),
					"command=pause");

			if (multiDoc != null)
			{
				multiDoc.AddDocument(list, "text/xml", GetDomainUrl(dnsZone));
				return multiDoc;
			}

			return list;
		}
		// end method Zone

		
		private ManagementObject GetRecord()
		{
			return GetManagementObject("select * from MicrosoftDNS_ResourceRecord where " +
				"ContainerName='" + EscapeWqlValue(Request.QueryString["container"]) + "' " +
				"AND DnsServerName = '" + EscapeWqlValue(Request.QueryString["dnssrv"]) + "' " +
				"AND TextRepresentation = '" + EscapeWqlValue(Request.QueryString["tr"]) + "'");
		}
		// end method GetRecord
		

		private string GetDomainUrl(ManagementObject dnsDomain)
		{
			if (dnsDomain.ClassPath.ClassName == "MicrosoftDNS_Zone")
			{
				return CreateUrl(new MobileAdminCommand(Zone),
					"container", (string) dnsDomain["ContainerName"],
					"dnssrv", (string) dnsDomain["DnsServerName"],
					"name", (string) dnsDomain["Name"]);
			}
			return CreateUrl(new MobileAdminCommand(Domain),
					"container", (string) dnsDomain["ContainerName"],
					"dnssrv", (string) dnsDomain["DnsServerName"],
					"name", (string) dnsDomain["Name"]);
		}
		// end method GetDomainUrl
		
		
		private string GetRecordUrl(ManagementObject dnsRecord, MobileAdminCommand cmd)
		{
			return CreateUrl(cmd,
				"container", (string) dnsRecord["ContainerName"],
				"dnssrv", (string) dnsRecord["DnsServerName"],
				"tr", (string) dnsRecord["TextRepresentation"]);
		}
		// end method GetRecordUrl
		
		
		private string GetRecordUrl(ManagementObject dnsRecord)
		{
			return GetRecordUrl(dnsRecord, new MobileAdminCommand(Record));
		}
		// end method GetRecordUrl
		
		
		private ManagementObject GetRecordParent(ManagementObject dnsRecord)
		{
			string name = (string) dnsRecord["OwnerName"];
			
			ManagementObjectCollection records = GetManagementObjectSet("select * from MicrosoftDNS_Domain where " +
				"ContainerName = '" + EscapeWqlValue((string) dnsRecord["ContainerName"]) + "'");
			
			foreach (ManagementObject record in records)
			{
				if ((string) record["Name"] == name)
				{
					return record;
				}
			}
			
			name = name.Substring(name.IndexOf(".") + 1);
			
			records = GetManagementObjectSet("select * from MicrosoftDNS_Domain where " +
				"ContainerName = '" + EscapeWqlValue((string) dnsRecord["ContainerName"]) + "'");
			foreach (ManagementObject record in records)
			{
				if ((string) record["Name"] == name)
				{
					return record;
				}
			}

			return null;
		}
		// end method GetRecordParent
		
		
		private MobileAdminDocument SaveRecord()
		{
			ManagementObject dnsRecord = GetRecord();
			ManagementObject dnsParent = GetRecordParent(dnsRecord);
			
			ManagementBaseObject param = dnsRecord.GetMethodParameters("Modify");
			
			switch (dnsRecord.ClassPath.ClassName)
			{
				case "MicrosoftDNS_AType":
					// A records accept only IPv4; a valid IPv6 address gets the same error popup
					// as text that fails to parse.
					string ipAddress = Request.Form[GetLocalString("IP Address")];
					try
					{
						IPAddress ipObject = IPAddress.Parse(ipAddress);
						
						if (ipObject.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)	// IPv4
						{
							param["IPAddress"] = ipAddress;
						}
						else
						{
							return new XmlPopup(GetLocalString("Invalid IP4 Address", ipAddress));
						}
					}
					catch (System.FormatException)
					{
						return new XmlPopup(GetLocalString("Invalid IP4 Address", ipAddress));
					}
					break;
				case "MicrosoftDNS_SOAType":
					// SOA timings and the serial number are all read as unsigned integers.
					param["ExpireLimit"] = FormGetUint("Expire Limit");
					param["MinimumTTL"] = FormGetUint("Minimum TTL");
					param["PrimaryServer"] = FormGetString("Primary Server");
					param["RefreshInterval"] = FormGetUint("Refresh Interval");
					param["ResponsibleParty"] = FormGetString("Responsible Party");
					param["RetryDelay"] = FormGetUint("Retry Interval");
					param["SerialNumber"] = FormGetUint("Serial Number");
					param["TTL"] = FormGetUint("TTL");
					break;
				case "MicrosoftDNS_NSType":
					param["NSHost"] = FormGetString("NS Host Name");
					break;
				case "MicrosoftDNS_CNAMEType":
					param["PrimaryName"] = FormGetString("CNAME Primary Host Name");
					break;
				case "MicrosoftDNS_MXType":
					param["Preference"] = FormGetUint("MX Priority");
					param["MailExchange"] = FormGetString("MX Mail Server Name");
					break;
				case "MicrosoftDNS_PTRType":
					param["PTRDomainName"] = FormGetString("PTR Host Name");
					break;
				default:
					// Classes without a case are rejected before Modify is called.
					return new XmlPopup("Saving this record type is not supported");
			}
			if (param != null)
			{
				dnsRecord.InvokeMethod("Modify", param, null);
			}
			
			string owner = (string) dnsRecord["OwnerName"];
			// The audit entry and popup use only the first label of the owner name.
			string host = owner.Substring(0, owner.IndexOf("."));

			LogAudit("Edited properties for record '{0}'", host);

			// A record without a parent domain goes back to the service home page.
			string parentUrl = dnsParent == null ? ServiceHomePage : GetDomainUrl(dnsParent);
			XmlPopup popup2 = new XmlPopup(GetLocalString("Saved Changes", host), parentUrl);
			// Both the record page and the parent page are cleared from the cache, so neither
			// shows values from before the change.
			popup2.AddClearCache(GetRecordUrl(dnsRecord));
			popup2.AddClearCache(parentUrl);
			return popup2;
		}
		// end method SaveRecord
		
		
		private MobileAdminDocument Record()
		{
			if (IsPost())
			{
				return SaveRecord();
			}
			
			ManagementObject dnsRecord = GetRecord();
			
			XmlForm form = new XmlForm(GetLocalString(dnsRecord.ClassPath.ClassName));
			
			string fqdn = (string) dnsRecord["OwnerName"];
			// Host is the owner name up to its first dot; for PTR records this is the lowest
			// address label.
			string host = fqdn.Substring(0, fqdn.IndexOf("."));
			
			bool addSaveButton = true;
			switch (dnsRecord.ClassPath.ClassName)
			{
				case "MicrosoftDNS_AType":
					form.AddLabel(GetLocalString("Host"), host);
					form.AddLabel(GetLocalString("Fully Qualified Domain Name"), fqdn);
					form.AddTextfield(GetLocalString("IP Address"), (string) dnsRecord["IPAddress"], true);
					break;
				case "MicrosoftDNS_SOAType":
					form.AddNumeric(GetLocalString("Serial Number"), (uint) dnsRecord["SerialNumber"], true);
					form.AddTextfield(GetLocalString("Primary Server"), (string) dnsRecord["PrimaryServer"], false);
					form.AddTextfield(GetLocalString("Responsible Party"), (string) dnsRecord["ResponsibleParty"], false);
					form.AddNumeric(GetLocalString("Refresh Interval"), (uint) dnsRecord["RefreshInterval"], true);
					form.AddNumeric(GetLocalString("Retry Interval"), (uint) dnsRecord["RetryDelay"], true);
					form.AddNumeric(GetLocalString("Expire Limit"), (uint) dnsRecord["ExpireLimit"], true);
					form.AddNumeric(GetLocalString("Minimum TTL"), (uint) dnsRecord["MinimumTTL"], true);
					form.AddNumeric(GetLocalString("TTL"), (uint) dnsRecord["TTL"], true);
					break;
				case "MicrosoftDNS_NSType":
					form.AddTextfield(GetLocalString("NS Host Name"), (string) dnsRecord["NSHost"], true);
					break;
				case "MicrosoftDNS_CNAMEType":
					form.AddLabel(GetLocalString("CNAME Alias Name"), host);
					form.AddLabel(GetLocalString("Fully Qualified Domain Name"), fqdn);
					form.AddTextfield(GetLocalString("CNAME Primary Host Name"), (string) dnsRecord["PrimaryName"], true);
					break;
				case "MicrosoftDNS_MXType":
					form.AddLabel(GetLocalString("Host"), host);
					form.AddLabel(GetLocalString("Fully Qualified Domain Name"), fqdn);
					form.AddTextfield(GetLocalString("MX Mail Server Name"), (string) dnsRecord["MailExchange"], true);
					// Preference is passed as text via ToString, unlike the SOA fields, which are
					// cast to uint.
					form.AddNumeric(GetLocalString("MX Priority"), dnsRecord["Preference"].ToString(), true);
					break;
				case "MicrosoftDNS_PTRType":
					form.AddLabel(GetLocalString("PTR Host IP"), host);
					form.AddLabel(GetLocalString("Fully Qualified Domain Name"), fqdn);
					form.AddTextfield(GetLocalString("PTR Host Name"), (string) dnsRecord["PTRDomainName"], true);
					break;
				default:
					form.AddLabel(GetLocalString("Host"), host);
					form.AddLabel(GetLocalString("Fully Qualified Domain Name"), fqdn);
					form.AddLabel(GetLocalString("Text Representation"), (string) dnsRecord["TextRepresentation"]);
					// Record classes without an edit case are shown read-only as their text
					// representation, with no Save button.
					addSaveButton = false;
					break;
			}
			
			ManagementObject dnsParent = GetRecordParent(dnsRecord);

			// Back is shown only when a parent domain is found.
			if (dnsParent != null)
			{
				form.AddBack(GetLocalString("Back"), GetDomainUrl(dnsParent));
			}
			
			// Delete posts to DeleteRecord with the same record key, after a confirmation prompt.
			form.AddPost(
				GetLocalString("Delete"),
				GetRecordUrl(dnsRecord, new MobileAdminCommand(DeleteRecord)),
				"command=delete", GetLocalString("Delete Record Confirm"));

			if (addSaveButton)
				form.AddSubmit(GetLocalString("Save"));
			
			return form;
		}
		// end method Record
		
		
		private MobileAdminDocument DeleteRecord()
		{
			ManagementObject dnsRecord = GetRecord();
			// The parent and owner name are read before Delete, while the record still exists.
			ManagementObject dnsParent = GetRecordParent(dnsRecord);
			
			string owner = (string) dnsRecord["OwnerName"];
			string host = owner.Substring(0, owner.IndexOf("."));
			
			dnsRecord.Delete();

			LogAudit("Deleted record '{0}'", host);

			// A record without a parent domain goes back to the service home page.
			string parentUrl = dnsParent == null ? ServiceHomePage : GetDomainUrl(dnsParent);
			// The class name is still read from the deleted object to name the record type in the
			// message.
			XmlPopup popup = new XmlPopup(GetLocalString("Deleted Record", GetLocalString(dnsRecord.ClassPath.ClassName), host), 
				parentUrl);
			popup.AddClearCache(parentUrl);
			return popup;
		}
		// end method DeleteRecord
		
		
	}
	// end class DNSManager
}
// end namespace Quamelor.MobileAdmin
