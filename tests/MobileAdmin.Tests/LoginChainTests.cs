using System;
using System.IO;
using System.Reflection;
using HttpContext = System.Web.HttpContext;
using Quamelor;
using Quamelor.MobileAdmin;
using Xunit;

namespace MobileAdmin.Tests
{
	/// <summary>
	/// The login modules DispatchPage chains, and DispatchPage itself with the licence check outermost. The user
	/// "admin" has the password "secret" in the user store and in Passwords.config.
	/// </summary>
	public class LoginChainTests : ServerTest
	{
		public LoginChainTests()
		{
			ManagedUserInfo admin = ServerSettings.Instance.GetUserInfo("admin");
			admin.MobileAdminPassword = "secret";
			ServerSettings.Instance.SetUserInfo(admin);
			File.WriteAllText(Path.Combine(Home, "Passwords.config"), "<passwords><user name=\"admin\" password=\"secret\"/></passwords>");
		}

		private static LoginModule Module(string id)
		{
			switch (id)
			{
				case "MAPW": return new PasswordLoginModule(null);
				case "PWFILE": return new PasswordFileLoginModule(null);
				default: return new WindowsLoginModule(null);
			}
		}

		private static TestRequest Send(LoginModule module, string query, string sessionID, string form, out bool authenticated)
		{
			TestRequest request = new TestRequest("/quamelor/Servers.cs", query, sessionID, form);
			HttpContext context = request.Context();
			module.Context = context;
			authenticated = module.Authenticate();
			context.Response.Flush();
			return request;
		}

		private static TestRequest Login(LoginModule module, string id, string password, out bool authenticated)
		{
			return Send(module, "auth=login" + id, null, "User+name%3A=admin&Password%3A=" + password, out authenticated);
		}

		[Fact]
		public void NoCredentialsGetTheLoginForm()
		{
			bool authenticated;
			TestRequest request = Send(Module("MAPW"), "", null, null, out authenticated);

			Assert.False(authenticated);
			Assert.Equal(400, request.Status);
			Assert.Contains("User name:", request.Body.ToString());
			Assert.Contains("?auth=loginMAPW", request.Body.ToString());
		}

		[Theory]
		[InlineData("MAPW", "wrong")]
		[InlineData("PWFILE", "wrong")]
		[InlineData("WIN", "secret")]
		public void WrongPasswordIsRejected(string id, string password)
		{
			bool authenticated;
			TestRequest request = Login(Module(id), id, password, out authenticated);

			Assert.False(authenticated);
			Assert.Equal(400, request.Status);
			Assert.Contains("Rejected", request.Body.ToString());
			Assert.False(request.ResponseHeaders.ContainsKey("X-SessionID"));
		}

		[Theory]
		[InlineData("MAPW")]
		[InlineData("PWFILE")]
		public void RightPasswordLogsInAndTheSessionCarriesTheUser(string id)
		{
			bool authenticated;
			TestRequest login = Login(Module(id), id, "secret", out authenticated);
			Assert.False(authenticated);
			Assert.Contains("Logged in to", login.Body.ToString());
			string sessionID = login.ResponseHeaders["X-SessionID"];
			Assert.StartsWith(id + ":", sessionID);

			LoginModule module = Module(id);
			Send(module, "", sessionID, null, out authenticated);
			Assert.True(authenticated);
			Assert.Equal("admin", module.UserIDs[id]);
			Assert.Equal("secret", module.Passwords[id]);
		}

		[Fact]
		public void RightPasswordMeetsTheLicenceCheck()
		{
			MobileAdminSettings.Instance.SetRegValue("AuthenticationModule", "MAPW");
			try
			{
				TestRequest request = new TestRequest("/quamelor/Servers.cs", "", "MAPW:" + Module("MAPW").Encode("admin:secret"), null);
				HttpContext context = request.Context();
				new DispatchPage().ProcessRequest(context);
				context.Response.Flush();

				Assert.Equal(400, request.Status);
				Assert.Contains("The server has not been activated.", request.Body.ToString());
			}
			finally
			{
				MobileAdminSettings.Instance.SetRegValue("AuthenticationModule", null);
			}
		}

		[Fact]
		public void ServerWithoutAStoredVersionNamesAndComparesItsOwn()
		{
			MobileAdminSettings.Instance.SetRegValue("ServerVersion", null);
			TestRequest request = new TestRequest("/quamelor/Servers.cs", "", null, null);
			HttpContext context = request.Context();
			new DispatchPage().ProcessRequest(context);
			context.Response.Flush();
			Assert.Equal("Quamelor/2.1.0", request.ResponseHeaders["IdoServer"]);

			// the version check the licence check makes once the server is activated
			MethodInfo check = typeof(ServerVerificationProxy).GetMethod("CheckVersion", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (string client in new[] { "/2.1.7", "/2.0.0", "" })
			{
				request = new TestRequest("/quamelor/Servers.cs", "", null, null);
				request.Headers["User-Agent"] = "Quamelor" + client;
				context = request.Context();
				Assert.Equal(client == "/2.1.7", check.Invoke(new ServerVerificationProxy(null), new object[] { MobileAdminSettings.Instance.ServerVersion, context.Request, context.Response }));
			}
		}

		[Fact]
		public void WebHostRequestSurvivesTheTripToTheWorkProcess()
		{
			HttpContext context = new TestRequest("/quamelor/Servers.cs", "server=grp%7Chost", "MAPW:x", "User+name%3A=admin").Context();

			HttpRequestWrapper request = HttpRequestWrapper.Deserialize(new HttpRequestWrapper(context.Request).Serialize());

			Assert.Equal("grp|host", request.QueryString["server"]);
			Assert.Equal("admin", request.Form["User name:"]);
			Assert.Equal("MAPW:x", request.Headers["x-sessionid"]);
		}
	}
}
