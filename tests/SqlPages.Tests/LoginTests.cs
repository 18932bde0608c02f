using Xunit;

namespace SqlPages.Tests
{
	public class LoginTests : SqlPageTest
	{
		public LoginTests()
		{
			Login();
		}

		[Fact]
		public void CreatesViewsAndSavesALogin()
		{
			Assert.Contains("login=webuser\"", Sql("Logins"));
			Assert.Contains(L("Confirm password must match"), Sql("DoNewLogin", L("Name"), "report", L("Password"), "a", L("Confirm Password"), "b",
				L("Default Database"), "Sales"));
			Sql("DoNewLogin", L("Name"), "report", L("Password"), "r3port", L("Confirm Password"), "r3port", L("Default Database"), "Sales");
			Assert.Contains("label=\"The server principal 'report' already exists.", Sql("DoNewLogin", L("Name"), "report", L("Password"), "r3port",
				L("Confirm Password"), "r3port", L("Default Database"), "Sales"));
			Assert.Contains("<item label=\"Sales\" selected=\"true\"", Sql("ViewLogin&login=report"));
			Sql("SaveLogin&login=report", L("Default Database"), "msdb");
			Assert.Equal(new[] { "msdb" }, Rows("master", "select dbname from syslogins where name = 'report'"));
		}

		[Fact]
		public void ChangesAPassword()
		{
			Sql("ChangePassword&login=webuser", L("New Password"), "n3w", L("Confirm Password"), "n3w");
			Assert.Equal(new[] { "n3w" }, Rows("master", "select password from syslogins where name = 'webuser'"));
		}

		[Fact]
		public void DeletesALoginWithItsUsers()
		{
			Sql("DeleteLogin&login=webuser", "command", "delete");
			Assert.DoesNotContain("login=webuser\"", Sql("Logins"));
			Assert.Empty(Rows("Sales", "select name from sysusers where login = 'webuser'"));
		}
	}
}
