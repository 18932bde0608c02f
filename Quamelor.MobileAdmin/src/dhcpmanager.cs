/*
 * Serves the DHCP pages of a mobile administration site: it turns the DHCP server's scopes,
 * superscopes, exclusions, reservations and options into lists, forms and popups, and applies the
 * changes posted back from them. Page methods are reached through MobileAdminCommand links built
 * with CreateUrl. They pick their target from the query string ("scope", "superscope", "excl",
 * "res") and their edits from the posted form. The dhcpServer, scope and reservation properties
 * look up lazily and cache on the page object, and DispatchMethod disconnects the server once the
 * base dispatch has run. A change is normally logged with LogAudit and answered with a popup,
 * often wrapped in a MultipartDocument with the refreshed list and AddClearCache entries for the
 * pages whose content changed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Web;
using System.Web.SessionState;
using System.Web.Configuration;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using DhcpObjects;
using Dns = System.Net.Dns;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// DHCP Manager 
	/// </summary>
	public class DHCPManager : BasePage
	{
		/// <summary>
		/// Connection cached by the dhcpServer property; DispatchMethod disconnects it and sets it
		/// back to null.
		/// </summary>
		private Server _dhcpServer = null;
		/// <summary>
		/// Cache for the scope property; it stays null, and the search is repeated, while no scope
		/// matches the "scope" query value.
		/// </summary>
		private Scope _scope = null;
		/// <summary>
		/// Cache for the reservation property, filled from the "res" position in the current scope.
		/// </summary>
		private Reservation _reservation = null;

		/// <summary>
		/// Option 51 is the standard DHCP lease-time option; this page stores its value in seconds,
		/// with -1 meaning unlimited.
		/// </summary>
		private const int DHCP_OPTION_LEASE = 51;

		/// <summary>
		/// Gets the server object.
		/// </summary>
		/// <value>The DHCP server.</value>
		private DhcpObjects.Server dhcpServer
		{
			// Resolves ServerName through DNS, connects to the first address in the result, and
			// keeps that connection for every later access on the same page object.
			get
			{
				if (_dhcpServer == null)
				{
					Manager m = new ManagerClass();

					System.Net.IPHostEntry thisHostEntry = System.Net.Dns.GetHostByName(ServerName);
					System.Net.IPAddress thisAddress = thisHostEntry.AddressList[0];

					_dhcpServer = m.Servers.Connect(thisAddress.ToString());

					//
					// this is a hack for Win2003...by default Win2003 has no scopes and has
					// issues when connecting to the server and enumerating the global options.
					// to get around it, touch the first scope right after connecting and
					// ignore the server fault that may come back...since we're just 
					// configuring DHCP options that really won't matter...
					//
					try
					{
						int count = _dhcpServer.Scopes.Count;

						if (count > 0)
						{
							// The DhcpObjects collections are indexed from 1, so index 1 is the
							// first scope; every loop in this class runs from 1 to Count.
							DhcpObjects.Scope s = _dhcpServer.Scopes[1];

							string name = s.Name;
						}
					}
					catch (System.Runtime.InteropServices.COMException elem)
					{
						// Only a COMException with exactly this error code is swallowed; any other
						// COM error leaves the getter, with _dhcpServer already assigned.
						if (elem.ErrorCode != unchecked((int)0x80010105))
							throw elem;
					}

				}

				return _dhcpServer;
			}
		}

		/// <summary>
		/// The base dispatch runs first, then the cached server is disconnected and cleared, so a
		/// later access on this object would connect again.
		/// </summary>
		protected override void DispatchMethod()
		{
			base.DispatchMethod ();

			if (_dhcpServer != null)
			{
				_dhcpServer.Disconnect();
				_dhcpServer = null;
			}
		}

		/// <summary>
		/// The scope id is the scope's Address, the value every link in this class passes as
		/// "scope".
		/// </summary>
		private string scopeID
		{
			get { return QueryString["scope"]; }
		}

		private DhcpObjects.Scope scope
		{
			get
			{
				if (_scope == null)
				{
					// Scans every scope and does not stop at a match, so if two scopes shared an
					// Address the last one would win.
					for (int i = 1; i <= dhcpServer.Scopes.Count; i++)
					{
						// use the actual subnet, not the name, as that's what we
						// used as the url id.
						if (dhcpServer.Scopes[i].Address == scopeID)
							_scope = dhcpServer.Scopes[i];
					}
				}

				return _scope;
			}
		}

		private DhcpObjects.SuperScope superScope
		{
			// Not cached: each access rescans SuperScopes for the first name equal to the
			// "superscope" query value and returns null when none matches. Methods that read
			// superScope many times repeat this scan each time.
			get
			{
				for (int i = 1; i <= dhcpServer.SuperScopes.Count; i++)
				{
					if (dhcpServer.SuperScopes[i].Name == QueryString["superscope"])
						return dhcpServer.SuperScopes[i];
				}

				return null;
			}
		}

		/// <summary>
		/// Lists only the scopes that belong to no superscope, then every superscope. The "New
		/// Superscope" link appears only when at least one such standalone scope exists, because
		/// the superscope form offers only standalone scopes as checkboxes.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			XmlList dhcpList = new XmlList(GetLocalString("DHCP Manager"), true, this.Request, 40, true);
			
			bool bscopesExist = false;

			for (int i = 1; i <= dhcpServer.Scopes.Count; i++)
			{
				Scope s = dhcpServer.Scopes[i];

				string suplink = ParentSuperScope(s);

				if (suplink == null)
				{
					dhcpList.AddItem(GetLocalString("Scope Label", s.Address, s.Name), CreateUrl(new MobileAdminCommand(Scope), "scope", s.Address));
					bscopesExist |= true;
				}
			}

			for (int i = 1; i <= dhcpServer.SuperScopes.Count; i++)
			{
				SuperScope ss = dhcpServer.SuperScopes[i];

				dhcpList.AddItem(GetLocalString("Superscope Label", ss.Name), CreateUrl(new MobileAdminCommand(Superscope), "superscope", ss.Name));
			}

			dhcpList.AddLink(GetLocalString("New Scope"), CreateUrl(new MobileAdminCommand(AddScope)));

			if (bscopesExist)
				dhcpList.AddLink(GetLocalString("New Superscope"), CreateUrl(new MobileAdminCommand(AddSuperscope)));

			dhcpList.AddBack (GetLocalString("Back"), this.ServerHomePage);

			return dhcpList;
		}

		/// <summary>
		/// On a POST, creates a superscope from the name and the checked scopes; otherwise builds
		/// the form with one checkbox per scope that is not yet in a superscope.
		/// </summary>
		private MobileAdminDocument AddSuperscope()
		{
			if (IsPost())
			{
				// The superscope is created before the checkboxes are counted; when none is
				// checked the method returns a popup and Update is never called.
				SuperScope s = dhcpServer.SuperScopes.CreateNew();

				s.Name = FormGetString("Name");

				//
				// find all the checkboxes starting with [ (that's how we put the scope name) 
				// and get the info out of it
				//
				int count = 0;

				// Walks all scopes, not just standalone ones, and picks those whose checkbox was
				// posted as true.
				for (int i = 1; i <= dhcpServer.Scopes.Count; i++)
				{
					Scope thisScope = dhcpServer.Scopes[i];

					string thisScopeResult = Form["[" + thisScope.Address + "] " + thisScope.Name];

					// A missing field means the checkbox was not sent; bool.Parse accepts "true"
					// or "false" in any case and throws on any other text.
					if (thisScopeResult != null && bool.Parse(thisScopeResult)) 
					{
						s.Scopes.Add(thisScope);
						count++;
					}
				}

				if (count == 0)
					return new XmlPopup(GetLocalString("No Scopes Selected"));

				s.Update();

				MultipartDocument doc = new MultipartDocument();

				LogAudit("Created new superscope '{0}'", s.Name);

				XmlPopup p = new XmlPopup(GetLocalString("Created Superscope"), this.ServiceHomePage);
				// The AddSuperscope URL is handed to AddClearCache, since the scopes that form
				// offers change once some join this superscope.
				p.AddClearCache(CreateUrl(new MobileAdminCommand(AddSuperscope)));

				// The popup goes first with no URL, followed by the rebuilt home list registered
				// under ServiceHomePage.
				doc.AddDocument(p, "text/xml", null);
				doc.AddDocument(DisplayServiceHomePage(), "text/xml", ServiceHomePage);

				return doc;
			}
			else
			{
				XmlForm scopesForm = new XmlForm("New Superscope");

				scopesForm.AddTextfield(GetLocalString("Name"), "", true);

				scopesForm.AddLabel(GetLocalString("Select Initial Scopes"));

				for (int i = 1; i <= dhcpServer.Scopes.Count; i++)
				{
					Scope s = dhcpServer.Scopes[i];

					if (ParentSuperScope(s) == null)
						scopesForm.AddCheckbox("[" + s.Address + "] " + s.Name, false);
				}

				scopesForm.AddSubmit(GetLocalString("Save"));
				scopesForm.AddBack (GetLocalString ("Back"), this.ServiceHomePage);

				return scopesForm;
			}
		}

		/// <summary>
		/// Returns the name of the first superscope that has a member with the same StartAddress
		/// and EndAddress as the given scope, or null when there is none. It matches on the address
		/// range, not on Address or Name, and walks every member of every superscope, so callers
		/// that run it once per scope do nested work.
		/// </summary>
		private string ParentSuperScope(Scope scope)
		{
			for (int j = 1; j <= dhcpServer.SuperScopes.Count; j++)
			{
				SuperScope s = dhcpServer.SuperScopes[j];

				for (int k = 1; k <= s.Scopes.Count; k++)
				{
					Scope thisScope = s.Scopes[k];

					if (thisScope.StartAddress == scope.StartAddress && thisScope.EndAddress == scope.EndAddress) 
					{
						return s.Name;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Shows the member scopes of the superscope named in the query, found by running
		/// ParentSuperScope on each server scope. Activate is offered only when no member is
		/// active; if even one member is active, Deactivate is offered.
		/// </summary>
		private MobileAdminDocument Superscope()
		{
			XmlList doc = new XmlList(superScope.Name, true, this.Request, 40, true);

			int scopeCount = 0, activeCount = 0;

			for (int i = 1; i <= dhcpServer.Scopes.Count; i++)
			{
				Scope s = dhcpServer.Scopes[i];

				// Parent is matched by name, so the name passed in "superscope" must be the
				// superscope's current Name.
				if (ParentSuperScope(s) == superScope.Name)
				{
					scopeCount++;

					if (s.Active)
						activeCount++;

					doc.AddItem(GetLocalString("Scope Label", s.Address, s.Name), CreateUrl(new MobileAdminCommand(Scope), "scope", s.Address));
				}
			}

			if (activeCount == 0)
				doc.AddPost(GetLocalString("Activate"), CreateUrl(new MobileAdminCommand(ActivateSuperscope), "superscope", superScope.Name), "command=activate", null); 
			else
				doc.AddPost(GetLocalString("Deactivate"), CreateUrl(new MobileAdminCommand(ActivateSuperscope), "superscope", superScope.Name), "command=deactivate", null);

			doc.AddBack (GetLocalString ("Back"), this.ServiceHomePage);

			return doc;
		}

		/// <summary>
		/// Sets Active on each member scope and calls Update on each one separately. A "command"
		/// value other than "activate" or "deactivate" changes nothing and still returns a popup,
		/// with an empty message.
		/// </summary>
		private MobileAdminDocument ActivateSuperscope()
		{
			string msg = "";

			switch (Form["command"])
			{
				case "activate":
					for (int i = 1; i <= superScope.Scopes.Count; i++)
					{
						superScope.Scopes[i].Active = true;
						superScope.Scopes[i].Update();
					}

					LogAudit("Activated superscope '{0}'", superScope.Name);

					msg = GetLocalString("Activated", superScope.Name);

					break;

				case "deactivate":
					for (int i = 1; i <= superScope.Scopes.Count; i++)
					{
						superScope.Scopes[i].Active = false;
						superScope.Scopes[i].Update();
					}

					LogAudit("Deactivated superscope '{0}'", superScope.Name);

					msg = GetLocalString("Deactivated", superScope.Name);

					break;
			}

			// The popup leads back to the superscope page. That page and each member's scope page
			// are cleared from cache, because their Activate and Deactivate buttons depend on the
			// state just changed.
			XmlPopup doc = new XmlPopup(msg, CreateUrl(new MobileAdminCommand(Superscope), "superscope", superScope.Name));

			doc.AddClearCache(CreateUrl(new MobileAdminCommand(Superscope), "superscope", superScope.Name));

			for (int i = 1; i <= superScope.Scopes.Count; i++)
				doc.AddClearCache(CreateUrl (new MobileAdminCommand (Scope), "scope", superScope.Scopes[i].Address));

			return doc;
		}

		/// <summary>
		/// On a POST, checks that start, end and mask are IPv4 addresses, rejects a name already
		/// used by any scope, then creates the scope and returns a popup with the refreshed home
		/// list. Otherwise it returns the empty form.
		/// </summary>
		private MobileAdminDocument AddScope()
		{
			if (IsPost())
			{
				// Check IP Address format
				IPAddress thisAddress = GetIP4Address(FormGetString("Start Address"));
				if (thisAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("Start Address")));
				}

				IPAddress thatAddress = GetIP4Address(FormGetString("End Address"));
				if (thatAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("End Address")));
				}

				IPAddress maskAddress = GetIP4Address(FormGetString("Subnet Mask"));
				if (maskAddress == null)
				{
					return new XmlPopup (GetLocalString ("IP Address Error", FormGetString ("Subnet Mask")));
				}

				string newname = FormGetString("Name");

				// Check name uniqueness
				for (int i = 1; i <= dhcpServer.Scopes.Count; ++i)
				{
					Scope currentScope = dhcpServer.Scopes[i];
					// string.Equals compares ordinally and with case, so "Office" and "office"
					// count as different names.
					if (string.Equals(newname, currentScope.Name))
					{
						return new XmlPopup(GetLocalString("Scope name already exists.", newname));
					}
				}

				Scope s = dhcpServer.Scopes.CreateNew();

				s.Name = FormGetString ("Name");
				s.StartAddress = thisAddress.ToString ();
				s.EndAddress = thatAddress.ToString ();
				s.Mask = maskAddress.ToString ();
				s.Comment = FormGetString ("Description");
				
				try
				{
					// A failing Update is caught: the exception text goes to the audit log and the
					// user sees a generic error popup.
					s.Update();
				}
				catch (Exception e)
				{
					LogAudit("AddScope exception: {0}", e.ToString());
					return new XmlPopup(GetLocalString("Scope Create Error"));
				}

				LogAudit("Created scope '{0}'", s.Name);

				XmlPopup p = new XmlPopup(GetLocalString("Created Scope", s.Name), this.ServiceHomePage);
				MultipartDocument doc = new MultipartDocument();

				doc.AddDocument(p, "text/xml", null);
				doc.AddDocument(this.DisplayServiceHomePage(), "text/xml", this.ServiceHomePage);

				return doc;
			}
			else
			{
				XmlForm form = new XmlForm(GetLocalString("New Scope"));

				form.AddTextfield(GetLocalString("Name"), "", true);
				form.AddTextfield(GetLocalString("Description"), "", false);
				
				form.AddTextfield(GetLocalString("Start Address"), "", true);
				form.AddTextfield(GetLocalString("End Address"), "", true);
				// The mask field is prefilled with a /24 mask; the user can replace it.
				form.AddTextfield(GetLocalString("Subnet Mask"), "255.255.255.0", true);
				form.AddBack (GetLocalString ("Back"), this.ServiceHomePage);
				form.AddSubmit(GetLocalString("Save"));

				return form;
			}
		}

		private IPAddress GetIP4Address(string ipstr)
		{
			try
			{
				IPAddress retval = IPAddress.Parse(ipstr);
				if (retval.AddressFamily != AddressFamily.InterNetwork)
				{
					return null;
				}
				return retval;
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the value of a specific option.
		/// </summary>
		/// <param name="ID">The option ID.</param>
		/// <returns>null if the option could not be found.</returns>
		private object GetScopeOptionValue(int ID)
		{
			try
			{
				for (int i = 1; i <= scope.Options.Count; i++)
				{
					DhcpObjects.OptionValue optVal = scope.Options[i];
					if (optVal.ID == ID)
					{
						return optVal.Value;
					}
				}
			}
			catch (Exception e)
			{
				LogAudit(string.Format("Exception attempting to retrieve option {0} from scope {1}: {2}", ID, scope.Name, e.ToString()), MobileAdminSettings.LogLevelEnum.Error);
			}

			return null;
		}

		/// <summary>
		/// Sets the option value.  This routine assumes the conversion has already occurred and no
		/// additional validation is required.  Failures are logged.
		/// </summary>
		/// <param name="ID">The option ID.</param>
		/// <param name="value">The value type is the type expected by the option, so 
		/// it should have already been converted.</param>
		private void SetScopeOptionValue(int ID, object value)
		{
			try
			{
				int i;
				for (i = 1; i <= scope.Options.Count; i++)
				{
					DhcpObjects.OptionValue optVal = scope.Options[i];
					if (optVal.ID == ID)
					{
						optVal.Value = value;
						optVal.Update();
						return;
					}
				}
				DhcpObjects.OptionValue newVal = scope.Options.CreateNew();
				newVal.ID = ID;
				newVal.Value = value;
				newVal.Update();
			}
			catch (Exception e)
			{
				LogAudit(string.Format("Exception attempting to set option {0} on scope {1}: {2}", ID, scope.Name, e.ToString()), MobileAdminSettings.LogLevelEnum.Error);
			}

			return;
		}


		/// <summary>
		/// On a POST, validates the range, writes the lease option and then updates the scope's
		/// start and end addresses. It then always rebuilds the edit form from the current values,
		/// placing it after a "saved" popup when a save took place.
		/// </summary>
		private MobileAdminDocument Scope()
		{
			MultipartDocument mdoc = null;

			if (IsPost())
			{
				IPAddress thisAddress = GetIP4Address(FormGetString("Start Address"));
				if (thisAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("Start Address")));
				}

				IPAddress thatAddress = GetIP4Address(FormGetString("End Address"));
				if (thatAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("End Address")));
				}

				string leaseLabel = FormGetString("Lease Duration Label");

				// The lease select posts "0" for unlimited and "1" for limited, as set up in the
				// AddSelect call below.
				if (leaseLabel == "0")
				{
					//
					// for unlimited lease...the actual value in the registry should be 
					// 0xffffffff, which when converted to decimal is -1
					//
					SetScopeOptionValue(DHCP_OPTION_LEASE, -1);
				}
				else
				{
					try
					{
						// The form shows minutes, so for example "90" is stored as 5400 seconds.
						// Empty or non-numeric text makes int.Parse throw FormatException, which
						// yields the "Lease Time Missing" popup.
						int leaseTime = int.Parse(FormGetString("Lease Time"));

						// Zero and negative minutes are refused, so a limited lease always stores
						// a positive number of seconds and cannot clash with -1.
						if (leaseTime <= 0)
						{
							return new XmlPopup(GetLocalString("Lease Time Not Positive"));
						}

						//
						// lease time is set/converted to minutes in the UI, so
						// convert back to seconds...
						//
						SetScopeOptionValue(DHCP_OPTION_LEASE, leaseTime * 60);
					}
					catch (System.FormatException)
					{
						return new XmlPopup(GetLocalString("Lease Time Missing"));
					}
				}


				scope.StartAddress = thisAddress.ToString();
				scope.EndAddress = thatAddress.ToString();

				scope.Update();

				LogAudit("Edited properties for scope '{0}'", scope.Name);

				XmlPopup p = new XmlPopup(GetLocalString("Saved Scope", scope.Name));

				mdoc = new MultipartDocument();

				mdoc.AddDocument(p, "text/xml", null);
			}

			XmlForm form = new XmlForm(scope.Name);

			form.AddLabel(GetLocalString("Name"), scope.Name);
			form.AddTextfield(GetLocalString("Start Address"), scope.StartAddress, true);
			form.AddTextfield(GetLocalString("End Address"), scope.EndAddress, true);

			{
				//
				// Lease time processing
				//
				Object leaseTimeObj = GetScopeOptionValue(DHCP_OPTION_LEASE);
				// A scope with no lease option is shown as unlimited. The cast expects the stored
				// value to be a boxed int.
				int leaseTime = (leaseTimeObj == null ? -1 : (int)leaseTimeObj);

				int sel = 1;

				// Select index 0 is the unlimited entry and index 1 the limited one.
				if (leaseTime == -1)
				{
					sel = 0;
				}

				form.AddSelect(
					GetLocalString("Lease Duration Label"),
					new object[] { GetLocalString("Lease Duration Unlimited"), GetLocalString("Lease Duration Limited") },
					new object[] { "0", "1" },
					sel);

				// Seconds are shown as whole minutes: 86400 becomes "1440", and 90 seconds is
				// truncated to "1". Unlimited shows an empty field.
				form.AddNumeric(
					GetLocalString("Lease Time"),
					(leaseTime >= 0 ? (leaseTime / 60).ToString() : ""),
					false);

			}

			form.AddLabel(GetLocalString("Subnet Mask"), scope.Mask);

			string supLink = ParentSuperScope(scope);

			// Back leads to the parent superscope page when there is one, otherwise to the home
			// page. Membership also decides whether Add or Remove is offered.
			if (supLink == null)
			{
				//
				// Since no superscope is a parent of this scope, give
				// us the option of adding it to one
				//
				form.AddBack (GetLocalString ("Back"), this.ServiceHomePage);

				// The add link is shown only when at least one superscope exists, because the
				// AddScopeToSuperscope form is a select over the existing superscopes.
				if (dhcpServer.SuperScopes.Count > 0)
					form.AddLink(GetLocalString("Add To Superscope"), CreateUrl(new MobileAdminCommand(AddScopeToSuperscope), "scope", scopeID));
			}
			else
			{
				form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Superscope), "superscope", supLink));

				// Since the scope has a parent, add an 'Unlink from superscope' menu item	
				form.AddPost (GetLocalString ("Remove From Superscope"), CreateUrl(new MobileAdminCommand (RemoveScopeFromSuperscope), "scope", scopeID), "command=remove", GetLocalString ("Remove Scope From Superscope Confirm"));
			}
			form.AddLink(GetLocalString("Reservations"), CreateUrl(new MobileAdminCommand(Reservations), "scope", scopeID));
			form.AddLink(GetLocalString("Exclusions"), CreateUrl(new MobileAdminCommand(Exclusions), "scope", scopeID));

			// The button always offers the opposite of the scope's current Active state.
			if (scope.Active)
				form.AddPost(GetLocalString("Deactivate"), CreateUrl(new MobileAdminCommand(ActivateScope), "scope", scopeID), "command=deactivate", null);
			else
				form.AddPost(GetLocalString("Activate"), CreateUrl(new MobileAdminCommand(ActivateScope), "scope", scopeID), "command=activate", null);

			form.AddPost(GetLocalString("Delete"), CreateUrl(new MobileAdminCommand(DeleteScope), "scope", scopeID), "command=delete", GetLocalString("Delete Scope Confirm", scope.Name));

			form.AddSubmit(GetLocalString("Save"));

			if (mdoc != null)
			{
				// After a save, the form is registered under its own scope URL so it replaces the
				// cached copy of this page.
				mdoc.AddDocument(form, "text/xml", CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));

				return mdoc;
			}

			return form;
		}

		/// <summary>
		/// Finds the parent superscope name by address range, then the superscope with that name
		/// (the last match if names repeat). It removes the member whose Address equals this
		/// scope's Address, using its 1-based position, and returns an "Unknown superscope" popup
		/// if no member matches.
		/// </summary>
		private MobileAdminDocument RemoveScopeFromSuperscope()
		{
			string link = ParentSuperScope(scope);
			SuperScope s = null;

			for (int i = 1; i <= dhcpServer.SuperScopes.Count; i++)
			{
				if (dhcpServer.SuperScopes[i].Name == link)
				{
					s = dhcpServer.SuperScopes[i];
				}
			}

			for (int i = 1; i <= s.Scopes.Count; i++)
			{
				Scope thisscope = s.Scopes[i];

				if (thisscope.Address == scope.Address)
				{
					s.Scopes.Remove(i);

					s.Update();

					LogAudit("Removed scope '{0}' from superscope '{1}'", scope.Name, link);

					XmlPopup p = new XmlPopup(GetLocalString("Removed Scope", scope.Name, link), this.ServiceHomePage);

					// Membership shows on the home list, the scope page and the superscope page,
					// so all three are cleared.
					p.AddClearCache(this.ServiceHomePage);
					p.AddClearCache(CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));
					p.AddClearCache(CreateUrl(new MobileAdminCommand(Superscope), "superscope", link));

					return p;
				}
			}

			return new XmlPopup(string.Format("Unknown superscope"));
		}

		/// <summary>
		/// The GET form posts a superscope's 1-based position, not its name. The POST uses that
		/// number to index SuperScopes directly, so it relies on the collection keeping the same
		/// order between the two requests.
		/// </summary>
		private MobileAdminDocument AddScopeToSuperscope()
		{
			if (IsPost())
			{
				int thissuper = FormGetInt("Select Superscope");
				SuperScope super = dhcpServer.SuperScopes[thissuper];

				super.Scopes.Add(scope);

				super.Update();

				LogAudit("Added scope '{0}' to superscope '{1}'", scope.Name, super.Name);

				XmlPopup p = new XmlPopup(GetLocalString("Added Scope", scope.Name, super.Name), ServiceHomePage);

				p.AddClearCache(ServiceHomePage);
				p.AddClearCache(CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));
				p.AddClearCache(CreateUrl(new MobileAdminCommand(Superscope), "superscope", super.Name));

				return p;
			}

			XmlForm form = new XmlForm(GetLocalString("Add To Superscope Title"));

			// select from existing superscopes
			object[] items = new object[dhcpServer.SuperScopes.Count];
			// The arrays are indexed from 0 while the collection starts at 1, hence i - 1 when
			// filling them.
			object[] vals = new object[items.Length];

			for (int i = 1; i <= dhcpServer.SuperScopes.Count; ++i)
			{
				SuperScope superScope = dhcpServer.SuperScopes[i];
				items[i - 1] = superScope.Name;
				vals[i - 1] = i;
			}
			form.AddSelect(GetLocalString("Select Superscope"), items, vals, 0);

			form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Scope), "scope", scopeID));

			form.AddSubmit(GetLocalString("Add"));

			return form;
		}

		/// <summary>
		/// Lists the scope's option values and then the server's default options as plain text
		/// items with no links; only Back leads anywhere.
		/// </summary>
		private MobileAdminDocument Options()
		{
			XmlList gform = new XmlList(GetLocalString("Options"));

			for (int i = 1; i <= scope.Options.Count; i++)
			{
				DhcpObjects.OptionValue ov = scope.Options[i];

				gform.AddItem(ov.ID + " - " + ov.Value, null);
			}

			for (int i = 1; i <= dhcpServer.DefaultOptions.Count; i++)
			{
				DhcpObjects.OptionInfo oi = dhcpServer.DefaultOptions[i];

				gform.AddItem(oi.Name + "-" + oi.ID + "-" + oi.Value, null);
			}

			gform.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Scope), "scope", scopeID));

			return gform;
		}

		private MobileAdminDocument Exclusions()
		{
			XmlList gform = new XmlList(GetLocalString("Exclusions"));

			for (int i = 1; i <= scope.Exclusions.Count; i++)
			{
				DhcpObjects.Exclusion exc = scope.Exclusions[i];

				// "excl" carries the exclusion's 1-based position as it was when this list was
				// built; ExclusionDetails and DeleteExclusion index scope.Exclusions with it
				// again.
				gform.AddItem(exc.StartAddress + " - " + exc.EndAddress, CreateUrl(new MobileAdminCommand(ExclusionDetails), "scope", scopeID, "excl", i.ToString()));
			}

			gform.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(AddExclusion), "scope", scopeID));

			gform.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Scope), "scope", scopeID));

			return gform;
		}

		/// <summary>
		/// On a POST, checks both ends as IPv4 and creates the exclusion. An Update failure returns
		/// an error popup without logging the exception. Otherwise it returns the empty form.
		/// </summary>
		private MobileAdminDocument AddExclusion()
		{
			if (IsPost())
			{
				// Check IP Address format
				IPAddress thisAddress = GetIP4Address(FormGetString("Start Address"));
				if (thisAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("Start Address")));
				}

				IPAddress thatAddress = GetIP4Address(FormGetString("End Address"));
				if (thatAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("End Address")));
				}

				DhcpObjects.Exclusion exc = scope.Exclusions.CreateNew();

				exc.StartAddress = thisAddress.ToString();
				exc.EndAddress = thatAddress.ToString();

				try
				{
					exc.Update();
				}
				catch (Exception)
				{
					return new XmlPopup(GetLocalString("Exclusion Create Error"));
				}

				MultipartDocument mdoc = new MultipartDocument();

				LogAudit("Created new exclusion for scope '{0}'", scope.Name);

				XmlPopup p = new XmlPopup(GetLocalString("Created Exclusion"), CreateUrl(new MobileAdminCommand(Exclusions), "scope", scopeID));

				mdoc.AddDocument(p, "text/xml", null);

				// Exclusions is called again here so the reply carries the list with the new
				// entry, under the list's URL.
				mdoc.AddDocument(Exclusions(), "text/xml", CreateUrl(new MobileAdminCommand(Exclusions), "scope", scopeID));

				return mdoc;
			}
			else
			{
				XmlForm form = new XmlForm(GetLocalString("Exclusion Title"));

				form.AddTextfield(GetLocalString("Start Address"), "", true);
				form.AddTextfield(GetLocalString("End Address"), "", true);

				form.AddSubmit(GetLocalString("Save"));

				form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Exclusions), "scope", scopeID));

				return form;
			}
		}

		private MobileAdminDocument ExclusionDetails()
		{
			// Parses the position from the "excl" query value and reads that exclusion; the page
			// only shows it and offers a confirmed delete.
			DhcpObjects.Exclusion exc = scope.Exclusions[int.Parse(QueryString["excl"])];

			XmlForm form = new XmlForm(GetLocalString("Exclusion Title"));

			form.AddLabel(GetLocalString("Start Address"), exc.StartAddress);
			form.AddLabel(GetLocalString("End Address"), exc.EndAddress);

			form.AddPost(GetLocalString("Delete"), CreateUrl(new MobileAdminCommand(DeleteExclusion), "scope", scopeID, "excl", QueryString["excl"]), "command=delete", GetLocalString("Exclusion Delete Confirm"));

			form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Exclusions), "scope", scopeID));

			return form;
		}

		private MobileAdminDocument DeleteExclusion()
		{
			DhcpObjects.Exclusion exc = scope.Exclusions[int.Parse(QueryString["excl"])];

			// The range text is read before Delete so the audit entry and popup can still name the
			// deleted exclusion.
			string delstr = exc.StartAddress + " - " + exc.EndAddress;

			exc.Delete();

			MultipartDocument mdoc = new MultipartDocument();

			LogAudit("Deleted exclusion '{0}' from scope '{1}'", delstr, scope.Name);

			XmlPopup p = new XmlPopup(GetLocalString("Deleted Exclusion", delstr), CreateUrl(new MobileAdminCommand(Exclusions), "scope", scopeID));

			// The details page for this position is cleared from cache because it no longer shows
			// the deleted entry.
			p.AddClearCache(CreateUrl(new MobileAdminCommand(ExclusionDetails), "scope", scopeID, "excl", QueryString["excl"]));

			mdoc.AddDocument(p, "text/xml", null);

			mdoc.AddDocument(Exclusions(), "text/xml", CreateUrl(new MobileAdminCommand(Exclusions), "scope", scopeID));

			return mdoc;
		}

		private MobileAdminDocument DeleteScope()
		{
			// The name is captured before Delete so the log entry and popup can use it afterwards.
			string name = scope.Name;

			scope.Delete();

			MultipartDocument mdoc = new MultipartDocument();

			LogAudit("Deleted scope '{0}'", name);

			XmlPopup p = new XmlPopup (GetLocalString ("Deleted Scope", name), this.ServiceHomePage);

			p.AddClearCache(CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));

			mdoc.AddDocument(p, "text/xml", null);
			// The popup is followed by the rebuilt home list, which no longer contains the deleted
			// scope.
			mdoc.AddDocument(this.DisplayServiceHomePage(), "text/xml", this.ServiceHomePage);

			return mdoc;
		}

		/// <summary>
		/// Sets Active from the posted command and calls Update in both branches; any other command
		/// leaves the scope untouched and returns a popup with an empty message.
		/// </summary>
		private MobileAdminDocument ActivateScope()
		{
			string msg = "";

			switch (Form["command"])
			{
				case "activate":
					scope.Active = true;
					scope.Update();

					LogAudit("Activated scope '{0}'", scope.Name);

					msg = GetLocalString("Activated", scope.Name);

					break;

				case "deactivate":
					scope.Active = false;

					LogAudit("Deactivated scope '{0}'", scope.Name);

					msg = GetLocalString("Deactivated", scope.Name);

					scope.Update();

					break;
			}

			XmlPopup doc = new XmlPopup(msg, CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));

			// The scope page is cleared from cache because its Activate/Deactivate button has just
			// changed.
			doc.AddClearCache(CreateUrl(new MobileAdminCommand(Scope), "scope", scopeID));

			return doc;
		}

		private MobileAdminDocument Reservations()
		{
			XmlList gform = new XmlList(GetLocalString("Reservations Title", scope.Name), true, this.Request, 40);

			for (int i = 1; i <= scope.Reservations.Count; i++)
			{
				DhcpObjects.Reservation res = scope.Reservations[i];

				string uid = res.UniqueID;

				// Each reservation links to its details by its 1-based position, passed as "res".
				gform.AddItem("[" + res.Address + "] " + res.Name, CreateUrl(new MobileAdminCommand(ReservationDetails), "scope", scopeID, "res", i.ToString()));
			}

			gform.AddLink(GetLocalString("Add"), CreateUrl(new MobileAdminCommand(AddReservation), "scope", scopeID));

			gform.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Scope), "scope", scopeID));

			return gform;
		}

		/// <summary>
		/// On a POST, normalizes and checks the MAC first, then the IPv4 address, and stores the
		/// normalized MAC as the reservation's UniqueID. Otherwise it returns the empty form.
		/// </summary>
		private MobileAdminDocument AddReservation()
		{
			if (IsPost())
			{
				string normalizedMAC = GetMACString(FormGetString("MAC Address"));
				if (normalizedMAC == null)
				{
					return new XmlPopup(GetLocalString("Invalid MAC Address", FormGetString("MAC Address")));
				}

				IPAddress thisAddress = GetIP4Address(FormGetString("IP Address"));
				if (thisAddress == null)
				{
					return new XmlPopup(GetLocalString("IP Address Error", FormGetString("IP Address")));
				}

				Reservation res = scope.Reservations.CreateNew();

				res.Name = FormGetString("Reservation Name");
				res.Address = thisAddress.ToString();
				res.UniqueID = normalizedMAC;
				res.Comment = FormGetString("Description");

				try
				{
					res.Update();
				}
				catch (Exception)
				{
					return new XmlPopup(GetLocalString("Reservation Creation Failed"));
				}

				MultipartDocument mdoc = new MultipartDocument();

				LogAudit("Created new reservation '{0}'", res.Name);

				XmlPopup popup = new XmlPopup(GetLocalString("Created Reservation"), CreateUrl(new MobileAdminCommand(Reservations), "scope", scopeID));

				mdoc.AddDocument(popup, "text/xml", null);

				mdoc.AddDocument(Reservations(), "text/xml", CreateUrl(new MobileAdminCommand(Reservations), "scope", scopeID));

				return mdoc;
			}
			else
			{
				XmlForm form = new XmlForm(GetLocalString("New Reservation"));

				form.AddTextfield(GetLocalString("Reservation Name"), "", true);

				string sub = scope.Address.Substring(0, scope.Address.LastIndexOf(".") + 1);

				form.AddTextfield(GetLocalString("IP Address"), sub, true);
				
				form.AddTextfield(GetLocalString("MAC Address"), "", true);
				form.AddTextfield(GetLocalString("Description"), "", false);

				form.AddSubmit(GetLocalString("Save"));

				form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Reservations), "scope", scopeID));

				return form;
			}
		}

		private MobileAdminDocument DeleteReservation()
		{
			// The name is read before Delete so it can still be logged and shown.
			string name = reservation.Name;

			reservation.Delete();

			LogAudit("Deleted reservation '{0}'", name);

			XmlPopup p = new XmlPopup(GetLocalString("Deleted Reservation", name), CreateUrl(new MobileAdminCommand(Reservations), "scope", scopeID));

			p.AddClearCache(CreateUrl(new MobileAdminCommand(Reservations), "scope", scopeID));
			// Both the list and this reservation's details page are cleared, since both showed the
			// deleted entry.
			p.AddClearCache(CreateUrl(new MobileAdminCommand(ReservationDetails), "scope", scopeID, "res", QueryString["res"]));

			return p;
		}

		private Reservation reservation
		{
			get
			{
				if (_reservation == null)
				{
					// The "res" value is a 1-based position in scope.Reservations, as written by
					// the Reservations list. It is parsed once, and the result is cached.
					string id = QueryString["res"];

					_reservation = scope.Reservations[int.Parse(id)];
				}

				return _reservation;
			}
		}

		/// <summary>
		/// Removes hyphens and outer whitespace, then requires exactly 12 hex digits, so
		/// "00-1A-2B-3C-4D-5E" becomes "001A2B3C4D5E", keeping the case as typed. Colon-separated
		/// input stays 17 characters long and yields null.
		/// </summary>
		private string GetMACString(string macStr)
		{
			macStr = macStr.Replace("-", "").Trim();

			try
			{
				// Make sure all the characters are hexadecimal
				if (macStr.Length != 12)
				{
					throw new FormatException();
				}
				// Used only as a check: 12 hex digits are at most 0xFFFFFFFFFFFF, well within a
				// long, so any non-hex character is what makes this throw.
				long.Parse(macStr, System.Globalization.NumberStyles.HexNumber);

				return macStr;
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>
		/// On a POST, applies name, MAC and description; the IP address is shown as a label and
		/// cannot be changed here. It then rebuilds the form, placed after a "saved" popup when a
		/// save took place.
		/// </summary>
		private MobileAdminDocument ReservationDetails()
		{
			MultipartDocument mdoc = null;

			if (IsPost())
			{
				// The name is assigned before the MAC is checked; on an invalid MAC the method
				// returns before Update, so the new name is not saved.
				reservation.Name = FormGetString("Reservation Name");
				string normalizedMAC = GetMACString(FormGetString("MAC Address"));
				if (normalizedMAC != null)
				{
					reservation.UniqueID = normalizedMAC;
				}
				else
				{
					return new XmlPopup(GetLocalString("Invalid MAC Address", FormGetString("MAC Address")));
				}
				reservation.Comment = FormGetString("Description");

				reservation.Update();

				mdoc = new MultipartDocument();

				LogAudit("Edited properties for reservation '{0}'", reservation.Address);

				XmlPopup p = new XmlPopup(GetLocalString("Reservation Saved", reservation.Address));

				mdoc.AddDocument(p, "text/xml", null);
			}

			XmlForm form = new XmlForm(GetLocalString("Reservation Title"));

			form.AddTextfield(GetLocalString("Reservation Name"), reservation.Name, true);
			form.AddLabel(GetLocalString("IP Address"), reservation.Address);
			// Trailing NUL characters are trimmed from UniqueID before it is shown in the text
			// field.
			form.AddTextfield(GetLocalString("MAC Address"), reservation.UniqueID.TrimEnd('\0'), true);
			form.AddTextfield(GetLocalString("Description"), reservation.Comment, false);

			form.AddPost(GetLocalString("Delete"), CreateUrl(new MobileAdminCommand(DeleteReservation), "scope", scopeID, "res", QueryString["res"]), "command=delete", GetLocalString("Delete Reservation Confirm"));

			form.AddBack (GetLocalString ("Back"), CreateUrl (new MobileAdminCommand (Reservations), "scope", scopeID));			
			form.AddSubmit(GetLocalString("Save"));

			if (mdoc != null)
			{
				// The rebuilt form is registered under this reservation's details URL so it
				// replaces the cached copy.
				mdoc.AddDocument(form, "text/xml", CreateUrl(new MobileAdminCommand(ReservationDetails), "scope", scopeID, "res", QueryString["res"]));

				return mdoc;
			}

			return form;
		}

	}
}
