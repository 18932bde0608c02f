using System;
using System.IO;
using System.Text.RegularExpressions;
using Quamelor.MobileAdmin;
using Xunit;

namespace ExchangePages.Tests
{
	public class ExchangeTests : ExchangeTest
	{
		const string Delivery = "cn=Message Delivery,cn=Global Settings," + Org;
		const string Mailboxes = "cn=Mailbox Store," + Storage, Public = "cn=Public Folder Store," + Storage;

		[Fact]
		public void HomeListsTheOrganisationsAdministrativeGroupsAndGlobalSettings()
		{
			string home = Ex(null, null);
			Assert.Contains(L("Exchange.Title", "Quamelor"), home);
			Assert.Contains("Administrative Groups", home);
			Assert.Contains("Global Settings", home);
		}

		[Fact]
		public void DeliveryConfigurationIsShownAndSaved()
		{
			Assert.Contains("Message Delivery", Ex("GlobalSettings", "cn=Global Settings," + Org));
			Assert.Contains("10240", Ex("DeliveryConfig", Delivery));
			Assert.Contains(L("Saved"), Ex("DeliveryConfig", Delivery, "", L("Delivery Max Out"), "2048",
				L("Delivery Max In"), "4096", L("Delivery Max Recipients"), ""));
			string form = Ex("DeliveryConfig", Delivery);
			Assert.Contains("2048", form);
			Assert.Contains("4096", form);
			Assert.DoesNotContain("5000", form);
		}

		[Fact]
		public void BrowsesAdministrativeGroupsServersStorageGroupsAndStores()
		{
			Assert.Contains("First Administrative Group", Ex("AdminGroupContainer", "cn=Administrative Groups," + Org));
			Assert.Contains("Servers", Ex("AdminGroup", Group));
			Assert.Contains("EXCH01", Ex("ServersContainer", "cn=Servers," + Group));
			string server = Ex("Server", Exch);
			Assert.Contains(L("Queues"), server);
			Assert.Contains("First Storage Group", server);
			string storage = Ex("StorageGroup", Storage);
			Assert.Contains("Mailbox Store", storage);
			Assert.Contains("Public Folder Store", storage);
			string store = Ex("Store", Mailboxes);
			Assert.Contains(L("Mailboxes"), store);
			Assert.Contains(L("Dismount Store"), store);
			Assert.Contains(L("Mount Store"), Ex("Store", "cn=Second Store," + Storage));
		}

		[Fact]
		public void ServerPropertiesShowTheExchangeVersion()
		{
			Assert.Contains("Version 6.5 (Build 7638.2: Service Pack 2)", Ex("ServerProperties", Exch));
		}

		[Theory]
		[InlineData(Mailboxes, "DisountMailboxStore", "MountMailboxStore")]
		[InlineData(Public, "DisountPublicStore", "MountPublicStore")]
		public void StoresAreDismountedAndMounted(string store, string dismount, string mount)
		{
			Assert.Contains(L("Dismounted"), Ex(dismount, store, "", "command", "dismount"));
			Assert.Contains(L("Mount Store"), Ex("Store", store));
			Assert.Contains(L("Mounted"), Ex(mount, store, "", "command", "mount"));
			Assert.Contains(L("Dismount Store"), Ex("Store", store));
		}

		[Fact]
		public void PrivateStorePropertiesAreShownAndSaved()
		{
			string form = Ex("PrivateStoreProperties", Mailboxes);
			Assert.Contains("priv1.edb", form);
			Assert.Contains("value=\"30\"", form);
			Assert.Contains(L("Saved"), Ex("PrivateStoreProperties", Mailboxes, "", L("Issue warning at"), "",
				L("Prohibit send at"), "95000", L("Prohibit send and receive at"), "99000",
				L("Keep deleted items for"), "14", L("Keep deleted mailboxes for"), ""));
			form = Ex("PrivateStoreProperties", Mailboxes);
			Assert.Contains("value=\"95000\"", form);
			Assert.Contains("value=\"14\"", form);
			Assert.DoesNotContain("value=\"30\"", form);
			Assert.DoesNotContain("100000", form);
			Assert.Contains("value=\"7\"", Ex("PrivateStoreProperties", "cn=Second Store," + Storage));
		}

		[Fact]
		public void MailboxesAreListedFoundAndViewed()
		{
			string list = Ex("Mailboxes", Mailboxes);
			Assert.True(list.IndexOf("Ann Smith") >= 0 && list.IndexOf("Ann Smith") < list.IndexOf("Carl Young"), list);
			Assert.Contains(L("Find Label"), Ex("DisplayMailboxFind", Mailboxes));
			string found = Ex("DoMailboxFind", Mailboxes, "", L("Find Label"), "carl");
			Assert.Contains("Carl Young", found);
			Assert.DoesNotContain("Ann Smith", found);
			string box = Ex("Mailbox", "cn=Ann Smith,cn=Users,dc=ad,dc=quamelor,dc=test");
			Assert.Contains("AD\\asmith", box);
			Assert.Contains("52480", box);
			Assert.Contains("value=\"1024\"", Ex("Mailbox", "cn=Carl Young,cn=Users,dc=ad,dc=quamelor,dc=test"));
			// a mailbox never logged on to has no instance in WMI: the page without its figures
			File.WriteAllText(Path.Combine(Home, "EXCH01.xml"), Regex.Replace(Wmi, "<instance LegacyDN=\"[^\"]*cn=cyoung\"[^>]*>", ""));
			string none = Ex("Mailbox", "cn=Carl Young,cn=Users,dc=ad,dc=quamelor,dc=test");
			Assert.Contains("Carl Young", none);
			Assert.DoesNotContain(L("MailboxSize"), none);
		}

		[Fact]
		public void NetSendReachesTheServer()
		{
			Quamelor.MobileAdminSettings.Instance.SetRegValue("SharesFolder", Home);
			Assert.Contains(L("Send Success"), Send<NetSend>("server=EXCH01&method=SendMessage", L("Message"), "Backup at 5"));
			Assert.Contains("Backup at 5", System.IO.File.ReadAllText(Home + "/EXCH01/Messenger.txt"));
		}

		[Fact]
		public void QueuesAreListedAndShown()
		{
			string queues = Ex("Queues", Exch);
			Assert.Contains("example.com - SMTP (2)", queues);
			Assert.Contains(L("Local delivery") + " - SMTP (0)", queues);
			string queue = Ex("Queue", Exch, "&q=example.com");
			Assert.Contains("6144", queue);
			Assert.Contains(L("Force Connection"), queue);
			Assert.Contains(L("Freeze"), queue);
		}

		[Fact]
		public void UnknownQueueAndObjectWithoutExchangeDataAreReported()
		{
			Assert.Contains(L("Queue Not Found"), Ex("Queue", Exch, "&q=nowhere.test"));
			Assert.Equal(400, Status);
			Assert.Contains(L("ExchangeComException", "There is no such object on the server."), Ex("ServerProperties", Storage));
			Assert.Equal(400, Status);
		}

		[Fact]
		public void QueueIsFrozenAndUnfrozen()
		{
			Assert.Contains("Frozen", Ex("Freeze", Exch, "&q=example.com", "command", "freeze"));
			string queue = Ex("Queue", Exch, "&q=example.com");
			Assert.Contains(L("StatusFrozen"), queue);
			Assert.Contains(L("Unfreeze"), queue);
			Assert.Contains("Unfrozen", Ex("Unfreeze", Exch, "&q=example.com", "command", "unfreeze"));
			Assert.DoesNotContain(L("StatusFrozen"), Ex("Queue", Exch, "&q=example.com"));
		}

		[Fact]
		public void ConnectionIsForced()
		{
			Assert.Contains("Connection Forced", Ex("ForceConnection", Exch, "&q=example.com", "command", "forceconnection"));
			Assert.Contains("LinkName=\"example.com\" ProtocolName=\"SMTP\" VirtualMachine=\"EXCH01\" VirtualServerName=\"1\" StateFrozen=\"false\" StateActive=\"true\" StateRetry=\"false\"", Wmi);
		}

		[Theory]
		[InlineData("DeleteNoNDR", "(0)")]
		[InlineData("DeleteNDR", "(2)")]
		public void QueueMessagesAreDeletedWithOrWithoutReports(string method, string localDelivery)
		{
			Assert.Contains("2 Messages Deleted!", Ex(method, Exch, "&q=example.com", "command", "deletemsg"));
			string queues = Ex("Queues", Exch);
			Assert.Contains("example.com - SMTP (0)", queues);
			Assert.Contains(L("Local delivery") + " - SMTP " + localDelivery, queues);
		}

		[Fact]
		public void MessagesAreListedViewedFrozenAndUnfrozen()
		{
			Assert.Contains("ann@ad.quamelor.test - Quarterly report", Ex("EnumerateMessages", Exch, "&q=example.com"));
			string message = "&q=example.com&qid=" + Q("{5E0B9F20-0002}") + "&mid=4001";
			string view = Ex("ViewMessage", Exch, message);
			Assert.Contains("Quarterly report", view);
			Assert.Contains(L("PriorityHigh"), view);
			Assert.Contains(L("StatusRetrying"), view);
			Assert.Contains(L("MessageFrozen"), Ex("MessageFreeze", Exch, message, "command", "freeze"));
			Assert.Contains(L("StatusFrozen"), Ex("ViewMessage", Exch, message));
			Assert.Contains(L("MessageUnfrozen"), Ex("MessageUnfreeze", Exch, message, "command", "unfreeze"));
			Assert.DoesNotContain(L("StatusFrozen"), Ex("ViewMessage", Exch, message));
		}

		[Theory]
		[InlineData("MessageNoNDR", "(0)")]
		[InlineData("MessageNDR", "(1)")]
		public void MessageIsDeletedWithOrWithoutReport(string method, string localDelivery)
		{
			Assert.Contains(L("MessageDeleted"), Ex(method, Exch, "&lid=" + Q("{1D7A2C10-0002}") + "&ln=example.com&pn=SMTP&q=example.com&qid=" +
				Q("{5E0B9F20-0002}") + "&vm=EXCH01&vsn=1&mid=4002", "command", "ndr"));
			string queues = Ex("Queues", Exch);
			Assert.Contains("example.com - SMTP (1)", queues);
			Assert.Contains(L("Local delivery") + " - SMTP " + localDelivery, queues);
			Assert.DoesNotContain("Lunch", Ex("EnumerateMessages", Exch, "&q=example.com"));
		}
	}
}
