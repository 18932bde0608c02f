using System;
using Xunit;

namespace DirectoryPages.Tests
{
	public class ActiveDirectoryTests : DirectoryTest
	{
		[Fact]
		public void BrowseStartsAtTheDefaultNamingContext()
		{
			string home = Ad("");
			Assert.Contains("Users", home);
			Assert.Contains("Sales", home);
			string users = Ad("object=" + Q(Ldap("cn=Users," + Domain)));
			Assert.Contains("Ann Smith", users);
			Assert.Contains("usr_dis.png", users);
			Assert.Contains("WS01", Ad("object=" + Q(Ldap("ou=Sales," + Domain))));
		}
	}
}
