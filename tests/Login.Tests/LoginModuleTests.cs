using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using MobileAdmin.Tests;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace Login.Tests
{
	/// <summary>
	/// Each login module against its host, in the chain as DispatchPage layers it (base module, SecurID, device ID,
	/// RADIUS), up to the licence check that DispatchPage puts outermost. LDAP: alice/secret in slapd; RADIUS:
	/// carol/secret in freeradius; SecurID: dave (PIN 1234, token code 777777) and frank (4321, 111111, next 222222) in
	/// the ACE/Agent stand-in's users file.
	/// </summary>
	public class LoginModuleTests : ServerTest, IClassFixture<LoginHosts>
	{
		private const string Alice = "uid=alice,ou=people,dc=quamelor,dc=test";

		public LoginModuleTests(LoginHosts hosts)
		{
			LDAPLoginModule.Server = "127.0.0.1";
			LDAPLoginModule.Port = hosts.LdapPort;
			MobileAdminSettings.Instance.SetRegValue("RADIUSServer", "127.0.0.1:" + hosts.RadiusPort);
			MobileAdminSettings.Instance.SetRegValueEncrypted("RADIUSSharedSecret", "quamelor-radius", true);
			File.WriteAllText(Path.Combine(Home, "Devices.config"), "<devices><device id=\"PPC-1\"/></devices>");
		}

		public override void Dispose()
		{
			foreach (string name in new string[] { "LDAPServer", "LDAPPort", "RADIUSServer", "RADIUSSharedSecret", "DeviceIDAutoAdd" })
				MobileAdminSettings.Instance.SetRegValue(name, null);
			base.Dispose();
		}

		private static TestRequest Send(LoginModule chain, string query, string sessionID, string form, out bool authenticated, string deviceID = null)
		{
			TestRequest request = new DeviceRequest(query, sessionID, form, deviceID);
			HttpContext context = request.Context();
			chain.Context = context;
			authenticated = chain.Authenticate();
			context.Response.Flush();
			return request;
		}

		private static void AssertRefused(TestRequest request, string message)
		{
			Assert.Equal(400, request.Status);
			Assert.Contains(message, request.Body.ToString());
			Assert.False(request.ResponseHeaders.ContainsKey("X-SessionID"));
		}

		private static string LdapSession()
		{
			return "LDAP:" + new LDAPLoginModule(null).Encode(Alice + ":secret");
		}

		[Fact]
		public void LdapBindsToTheDirectory()
		{
			bool authenticated;
			string login = "User+name%3A=" + Uri.EscapeDataString(Alice) + "&Password%3A=";
			AssertRefused(Send(new LDAPLoginModule(null), "auth=loginLDAP", null, login + "wrong", out authenticated), "Invalid user name or password.");
			AssertRefused(Send(new LDAPLoginModule(null), "auth=loginLDAP", null, login, out authenticated), "Invalid user name or password.");

			TestRequest right = Send(new LDAPLoginModule(null), "auth=loginLDAP", null, login + "secret", out authenticated);
			Assert.Contains("Logged in to 127.0.0.1!", right.Body.ToString());
			LoginModule chain = new LDAPLoginModule(null);
			Send(chain, "", right.ResponseHeaders["X-SessionID"], null, out authenticated);
			Assert.True(authenticated);
			Assert.Equal(Alice, chain.UserIDs[LoginModule.LDAP]);

			// a session header that only names the user, as anyone can write it, is no login
			TestRequest forged = Send(new LDAPLoginModule(null), "", "LDAP:" + chain.Encode(Alice), null, out authenticated);
			Assert.False(authenticated);
			Assert.Contains("LDAP Login", forged.Body.ToString());
		}

		[Fact]
		public void LdapServerDownIsSaid()
		{
			LDAPLoginModule.Port = 1;
			bool authenticated;
			AssertRefused(Send(new LDAPLoginModule(null), "auth=loginLDAP", null, "User+name%3A=x&Password%3A=y", out authenticated), "Unable to contact the LDAP server 127.0.0.1 on port 1.");
		}

		[Fact]
		public void RadiusAsksTheRadiusServerBeforeTheBaseModule()
		{
			bool authenticated;
			AssertRefused(Send(new RADIUSLoginModule(new LDAPLoginModule(null)), "auth=AuthenticateRadius", null, "UserName%3A=carol&Password%3A=wrong", out authenticated), "Rejected");

			TestRequest right = Send(new RADIUSLoginModule(new LDAPLoginModule(null)), "auth=AuthenticateRadius", null, "UserName%3A=carol&Password%3A=secret", out authenticated);
			Assert.Contains("Password Accepted.", right.Body.ToString());
			string session = right.ResponseHeaders["X-SessionID"];
			Assert.StartsWith("RADIUS:", session);
			TestRequest next = Send(new RADIUSLoginModule(new LDAPLoginModule(null)), "", session, null, out authenticated);
			Assert.False(authenticated);
			Assert.Contains("LDAP Login", next.Body.ToString());

			LoginModule chain = new RADIUSLoginModule(new LDAPLoginModule(null));
			Send(chain, "", session + " " + LdapSession(), null, out authenticated);
			Assert.True(authenticated);
			Assert.Equal("carol", chain.UserIDs[LoginModule.RADIUS]);
		}

		[Fact]
		public void SecurIdChecksThePasscodeThroughTheAceAgent()
		{
			bool authenticated;
			string login = "Enter+USERNAME%3A=dave&Enter+PASSCODE%3A=";
			AssertRefused(Send(new RSALoginModule(new LDAPLoginModule(null)), "auth=loginSecurID", null, login + "1234000000", out authenticated), "Access denied.");

			TestRequest right = Send(new RSALoginModule(new LDAPLoginModule(null)), "auth=loginSecurID", null, login + "1234777777", out authenticated);
			Assert.Contains("PASSCODE Accepted.", right.Body.ToString());
			LoginModule chain = new RSALoginModule(new LDAPLoginModule(null));
			Send(chain, "", right.ResponseHeaders["X-SessionID"] + " " + LdapSession(), null, out authenticated);
			Assert.True(authenticated);
			Assert.Equal("dave", chain.UserIDs[LoginModule.RSA]);
		}

		[Fact]
		public void SecurIdAsksForTheNextTokenCodeOnTheSameHandle()
		{
			bool authenticated;
			TestRequest ask = Send(new RSALoginModule(new LDAPLoginModule(null)), "auth=loginSecurID", null, "Enter+USERNAME%3A=frank&Enter+PASSCODE%3A=4321111111", out authenticated);
			string next = Regex.Match(ask.Body.ToString(), "auth=securIDNextToken&amp;handle=\\d+&amp;login=frank").Value.Replace("&amp;", "&");
			string field = Uri.EscapeDataString("Wait for the token code to change, then enter the next code:") + "=";

			AssertRefused(Send(new RSALoginModule(new LDAPLoginModule(null)), next, null, field + "333333", out authenticated), "Access denied.");
			TestRequest right = Send(new RSALoginModule(new LDAPLoginModule(null)), next, null, field + "222222", out authenticated);
			Assert.Contains("PASSCODE Accepted.", right.Body.ToString());
			LoginModule chain = new RSALoginModule(new LDAPLoginModule(null));
			Send(chain, "", right.ResponseHeaders["X-SessionID"] + " " + LdapSession(), null, out authenticated);
			Assert.Equal("frank", chain.UserIDs[LoginModule.RSA]);
		}

		[Fact]
		public void DeviceIdLetsKnownDevicesAndAutoAddsUnknownOnesOnlyWhenSet()
		{
			bool authenticated;
			LoginModule chain = new DeviceIDLoginModule(new LDAPLoginModule(null));
			Send(chain, "", LdapSession(), null, out authenticated, "PPC-1");
			Assert.True(authenticated);
			Assert.Equal("PPC-1", chain.UserIDs[LoginModule.DeviceID]);

			AssertRefused(Send(new DeviceIDLoginModule(new LDAPLoginModule(null)), "", LdapSession(), null, out authenticated, "PPC-2"), "You are not authorized to access Mobile Admin from this device");

			DeviceIDLoginModule.CanAutoAddDevice = true;
			Send(new DeviceIDLoginModule(new LDAPLoginModule(null)), "", LdapSession(), null, out authenticated, "PPC-2");
			Assert.True(authenticated);
			Assert.Contains("PPC-2", File.ReadAllText(Path.Combine(Home, "Devices.config")));

			// A devices file caught half written is not replaced by a list of the one device added.
			File.WriteAllText(Path.Combine(Home, "Devices.config"), "<devices><device id=\"PPC-1\"/>");
			Assert.ThrowsAny<Exception>(() => Send(new DeviceIDLoginModule(new LDAPLoginModule(null)), "", LdapSession(), null, out authenticated, "PPC-3"));
			Assert.Contains("PPC-1", File.ReadAllText(Path.Combine(Home, "Devices.config")));
		}

		/// <summary>
		/// A request that also carries the handheld's device ID header "id".
		/// </summary>
		private class DeviceRequest : TestRequest
		{
			private readonly string deviceID;

			public DeviceRequest(string query, string sessionID, string form, string deviceID) : base("/quamelor/Servers.cs", query, sessionID, form)
			{
				this.deviceID = deviceID;
			}

			public override string GetUnknownRequestHeader(string name)
			{
				return name == "id" ? deviceID : base.GetUnknownRequestHeader(name);
			}

			public override string[][] GetUnknownRequestHeaders()
			{
				List<string[]> headers = new List<string[]>(base.GetUnknownRequestHeaders());
				if (deviceID != null)
					headers.Add(new string[] { "id", deviceID });
				return headers.ToArray();
			}
		}
	}
}
