using DhcpObjects;
using Quamelor.MobileAdmin;
using Xunit;

namespace Pages.Tests
{
	public class DHCPManagerTests : PageTest
	{
		static Server Dhcp { get { return new ManagerClass().Servers.Connect("127.0.0.1"); } }

		static void AddScope(string name, string start, string end)
		{
			Scope scope = Dhcp.Scopes.CreateNew();
			scope.Name = name;
			scope.StartAddress = start;
			scope.EndAddress = end;
			scope.Mask = "255.255.255.0";
			scope.Update();
		}

		string Page(string query, params string[] form)
		{
			return Send<DHCPManager>("server=localhost&" + query, form);
		}

		[Fact]
		public void CreatesAScopeOnceAndListsIt()
		{
			Assert.Contains("label=\"Subnet Mask\" value=\"255.255.255.0\"", Page("method=AddScope"));
			string[] form = { "Name", "Office", "Description", "first floor", "Start Address", "10.0.1.10", "End Address", "10.0.1.99", "Subnet Mask", "255.255.255.0" };
			Assert.Contains(L("Created Scope", "Office"), Page("method=AddScope", form));
			Assert.Equal("10.0.1.0", Dhcp.Scopes[1].Address);
			Assert.Contains("[10.0.1.0] Office", Page(""));
			Assert.Contains(L("Scope name already exists.", "Office"), Page("method=AddScope", form));
			form[1] = "Overlap";
			Assert.Contains(L("Scope Create Error"), Page("method=AddScope", form));
		}

		[Fact]
		public void EditsAScopeRangeAndLease()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			Page("method=Scope&scope=10.0.1.0", "Start Address", "10.0.1.20", "End Address", "10.0.1.50", "Lease duration", "1", "Lease Time", "90");
			Scope scope = Dhcp.Scopes[1];
			Assert.Equal("10.0.1.20-10.0.1.50", scope.StartAddress + "-" + scope.EndAddress);
			Assert.Equal(5400, scope.Options[1].Value);
			Assert.Contains("label=\"Lease Time\" value=\"90\"", Page("method=Scope&scope=10.0.1.0"));
			Page("method=Scope&scope=10.0.1.0", "Start Address", "10.0.1.20", "End Address", "10.0.1.50", "Lease duration", "0", "Lease Time", "");
			Assert.Equal(-1, Dhcp.Scopes[1].Options[1].Value);
		}

		[Fact]
		public void ActivatesAndDeletesAScope()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			Page("method=ActivateScope&scope=10.0.1.0", "command", "activate");
			Assert.True(Dhcp.Scopes[1].Active);
			Assert.Contains(L("Deleted Scope", "Office"), Page("method=DeleteScope&scope=10.0.1.0", "command", "delete"));
			Assert.Equal(0, Dhcp.Scopes.Count);
		}

		[Fact]
		public void GroupsScopesInASuperscopeAndActivatesThem()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			AddScope("Lab", "10.0.2.10", "10.0.2.99");
			Assert.Contains("checkbox label=\"[10.0.2.0] Lab\"", Page("method=AddSuperscope"));
			Assert.Contains(L("No Scopes Selected"), Page("method=AddSuperscope", "Name", "Site"));
			Page("method=AddSuperscope", "Name", "Site", "[10.0.1.0] Office", "true", "[10.0.2.0] Lab", "false");
			Assert.Equal("Office", Dhcp.SuperScopes[1].Scopes[1].Name);
			Assert.Contains(L("Superscope Label", "Site"), Page(""));
			Assert.Contains("command=activate", Page("method=Superscope&superscope=Site"));
			Page("method=ActivateSuperscope&superscope=Site", "command", "activate");
			Assert.True(Dhcp.Scopes[1].Active);
			Assert.False(Dhcp.Scopes[2].Active);
		}

		[Fact]
		public void AddsAScopeToASuperscopeAndRemovesIt()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			AddScope("Lab", "10.0.2.10", "10.0.2.99");
			Page("method=AddSuperscope", "Name", "Site", "[10.0.1.0] Office", "true");
			Assert.Contains("item label=\"Site\"", Page("method=AddScopeToSuperscope&scope=10.0.2.0"));
			Assert.Contains(L("Added Scope", "Lab", "Site"), Page("method=AddScopeToSuperscope&scope=10.0.2.0", "Select Superscope", "1"));
			Assert.Equal(2, Dhcp.SuperScopes[1].Scopes.Count);
			Assert.Contains(L("Removed Scope", "Office", "Site"), Page("method=RemoveScopeFromSuperscope&scope=10.0.1.0", "command", "remove"));
			Assert.Equal("Lab", Dhcp.SuperScopes[1].Scopes[1].Name);
			Page("method=RemoveScopeFromSuperscope&scope=10.0.2.0", "command", "remove");
			Assert.Equal(0, Dhcp.SuperScopes.Count);
		}

		[Fact]
		public void ListsAddsShowsAndDeletesExclusions()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			Assert.Contains(L("Created Exclusion"), Page("method=AddExclusion&scope=10.0.1.0", "Start Address", "10.0.1.20", "End Address", "10.0.1.29"));
			Assert.Contains(L("Exclusion Create Error"), Page("method=AddExclusion&scope=10.0.1.0", "Start Address", "10.0.9.1", "End Address", "10.0.9.2"));
			Assert.Contains("10.0.1.20 - 10.0.1.29", Page("method=Exclusions&scope=10.0.1.0"));
			Assert.Contains("value=\"10.0.1.29\"", Page("method=ExclusionDetails&scope=10.0.1.0&excl=1"));
			Page("method=DeleteExclusion&scope=10.0.1.0&excl=1", "command", "delete");
			Assert.Equal(0, Dhcp.Scopes[1].Exclusions.Count);
		}

		[Fact]
		public void ListsAddsEditsAndDeletesReservations()
		{
			AddScope("Office", "10.0.1.10", "10.0.1.99");
			Assert.Contains("value=\"10.0.1.\"", Page("method=AddReservation&scope=10.0.1.0"));
			Assert.Contains(L("Invalid MAC Address", "00-11"), Page("method=AddReservation&scope=10.0.1.0", "Reservation Name", "printer", "IP Address", "10.0.1.15", "MAC Address", "00-11", "Description", ""));
			Page("method=AddReservation&scope=10.0.1.0", "Reservation Name", "printer", "IP Address", "10.0.1.15", "MAC Address", "00-11-22-33-44-55", "Description", "hall");
			Assert.Contains("[10.0.1.15] printer", Page("method=Reservations&scope=10.0.1.0"));
			Page("method=ReservationDetails&scope=10.0.1.0&res=1", "Reservation Name", "copier", "MAC Address", "001122334466", "Description", "hall");
			Reservation reservation = Dhcp.Scopes[1].Reservations[1];
			Assert.Equal("copier 001122334466", reservation.Name + " " + reservation.UniqueID);
			Assert.Contains(L("Deleted Reservation", "copier"), Page("method=DeleteReservation&scope=10.0.1.0&res=1", "command", "delete"));
			Assert.Equal(0, Dhcp.Scopes[1].Reservations.Count);
		}
	}
}
