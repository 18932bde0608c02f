using System;
using System.IO;
using System.Web;
using Quamelor;
using Xunit;

namespace Resources.Tests
{
	/// <summary>
	/// The login modules read their texts from the resource Quamelor.AuthProxy in Quamelor.dll.
	/// </summary>
	public class LoginResourceTests
	{
		static LoginResourceTests()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "quamelor-resources-tests-registry"));
		}

		[Fact]
		public void LdapLoginFormShowsItsTextsWithTheServerInPlace()
		{
			LDAPLoginModule.Server = "directory.test";
			StringWriter output = new StringWriter();
			LDAPLoginModule module = new LDAPLoginModule(null);
			module.Context = new HttpContext(new HttpRequest("Servers.cs", "http://localhost/quamelor/Servers.cs", ""), new HttpResponse(output));

			Assert.False(module.Authenticate());

			string form = output.ToString();
			Assert.Contains("title=\"LDAP Login\"", form);
			Assert.Contains("Log in with your user name and password on directory.test.", form);
			Assert.Contains("User name:", form);
		}
	}
}
