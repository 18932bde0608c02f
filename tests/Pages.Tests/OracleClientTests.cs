using System.Data;
using System.IO;
using System.Text;
using CoreLab.Oracle;
using Quamelor.MobileAdmin;
using Xunit;

namespace Pages.Tests
{
	public class OracleClientTests : PageTest
	{
		public OracleClientTests()
		{
			Ship("ORCL.sql");
		}

		string Page(string query, params string[] form)
		{
			return Send<OracleClient>("server=localhost&dsn=ORCL&method=" + query, form);
		}

		string Login(string user = "system", string password = "manager")
		{
			return Page("DisplayDatabase", L("Username Label"), user, L("Password Label"), password, L("Connect As Label"), "Normal");
		}

		/// <summary>The rows of a query on the stand-in database, as SYSTEM.</summary>
		static DataTable Rows(string sql)
		{
			OracleConnection connection = new OracleConnection("SID=ORCL;User ID=system;Password=manager");
			connection.Open();
			OracleDataTable table = new OracleDataTable(sql, connection);
			table.Fill();
			connection.Close();
			return table;
		}

		[Fact]
		public void AddsProbedDatabasesAndRemovesThem()
		{
			Assert.Contains(L("Database Added"), Page("AddDatabase", L("Database SID Label"), "ORCL", L("Port"), "1521"));
			Assert.Contains(L("No Such Database"), Page("AddDatabase", L("Database SID Label"), "NOPE", L("Port"), "1521"));
			Assert.Contains(L("Database already added", "orcl"), Page("AddDatabase", L("Database SID Label"), "orcl", L("Port"), "1521"));
			Assert.Contains("label=\"ORCL\"", Send<OracleClient>("server=localhost"));
			Page("DisplayDatabase", "command", "delete");
			Assert.DoesNotContain("label=\"ORCL\"", Send<OracleClient>("server=localhost"));
		}

		[Fact]
		public void LogsInShowsTheMainMenuAndDisconnects()
		{
			Assert.Contains("label=\"" + L("Connect As Label") + "\"", Page("DisplayDatabase"));
			Assert.Contains("ORA-01017", Login("system", "wrong"));
			Assert.Contains(L("Logged In", "SYSTEM"), Login());
			Assert.Contains("method=DisplaySQLPrompt", Page("DisplayDatabase"));
			Assert.Contains(L("Disconnected"), Page("DisplayDatabase", "command", "disconnect"));
			Assert.Contains("label=\"" + L("Connect As Label") + "\"", Page("DisplayDatabase"));
		}

		[Fact]
		public void RunsStatementsFromTheSqlPrompt()
		{
			Login();
			Assert.Contains("DNAME\n\nACCOUNTING\n\nRESEARCH", Send<OracleClient>("server=localhost&dsn=ORCL&method=DisplaySQLPrompt", "POST",
				new System.Collections.Specialized.NameValueCollection(), Encoding.ASCII.GetBytes("select dname from scott.dept")));
			Assert.Contains(L("Query rows", "3"), Send<OracleClient>("server=localhost&dsn=ORCL&method=DisplaySQLPrompt", "POST",
				new System.Collections.Specialized.NameValueCollection(), Encoding.ASCII.GetBytes("update scott.dept set loc = 'X'")));
		}

		[Fact]
		public void ShowsTheInstanceAndKillsASession()
		{
			Login();
			Assert.Contains("value=\"10.2.0.1.0\"", Page("DisplayConfiguration"));
			Assert.Contains("12 - SCOTT", Page("DisplaySessions"));
			Assert.Contains("value=\"pts/1\"", Page("ViewSession&sid=12"));
			Page("ViewSession&sid=12", "command", "kill", "serial", "40");
			Assert.Empty(Rows("select * from v$session where sid = 12").Rows);
		}

		[Fact]
		public void CreatesEditsAndDropsUsers()
		{
			Login();
			Page("CreateUser", L("Username Label"), "bob", L("Password Label"), "pw", L("Confirm Password Label"), "pw", L("Expire Password now Label"), "false",
				L("Profile Label"), "DEFAULT", L("Default Tablespace Label"), "USERS", L("Temporary Tablespace Label"), "<System Assigned>");
			Assert.Contains("label=\"BOB\"", Page("DisplayUsers"));
			Assert.Equal("CONNECT", Rows("select GRANTED_ROLE from DBA_ROLE_PRIVS where GRANTEE = 'BOB'").Rows[0][0]);
			Page("ApplyUser&userid=BOB", L("Account Status Label"), "Locked", L("Profile Label"), "DEFAULT");
			Assert.Contains("ora_usrl.png", Page("DisplayUsers"));
			Page("ResetUserPassword&userid=BOB", L("Password Label"), "new", L("Confirm Password Label"), "new", L("Expire Password now Label"), "true");
			Assert.Equal("new EXPIRED & LOCKED", string.Join(" ", Rows("select PASSWORD, ACCOUNT_STATUS from DBA_USERS where USERNAME = 'BOB'").Rows[0].ItemArray));
			Page("ViewUser&userid=BOB", "command", "drop");
			Assert.Empty(Rows("select * from DBA_USERS where USERNAME = 'BOB'").Rows);
		}

		[Fact]
		public void CreatesEditsAndDropsRoles()
		{
			Login();
			Page("CreateRole", L("Name Label"), "auditor", L("Authentication Label"), "NO", L("Password Label"), "", L("Confirm Password Label"), "");
			Assert.Contains("label=\"AUDITOR\"", Page("DisplayRoles"));
			Page("ApplyViewRole&role=AUDITOR", L("Authentication Label"), "YES", L("Password Label"), "s", L("Confirm Password Label"), "s");
			Assert.Contains("value=\"YES\" selected=\"true\"", Page("ViewRole&role=AUDITOR"));
			Page("ViewRole&role=AUDITOR", "command", "drop");
			Assert.DoesNotContain("AUDITOR", Page("DisplayRoles"));
		}

		[Fact]
		public void CreatesEditsAndDropsProfiles()
		{
			Login();
			string[] limits = { "CPU/Session Label", "CPU/Call Label", "Connect Time Label", "Idle Time Label", "Concurrent Sessions Label",
				"Reads/Session Label", "Reads/Call Label", "Private SGA Label", "Composite Limit Label" };
			string[] form = new string[20];
			form[0] = L("Name Label");
			form[1] = "LIMITED";
			for (int i = 0; i < limits.Length; i++) {
				form[2 + 2 * i] = L(limits[i]);
				form[3 + 2 * i] = i == 0 ? "100" : "default";
			}
			Page("ApplyEditProfile", form);
			Assert.Contains("label=\"LIMITED\"", Page("DisplayProfiles"));
			Assert.Contains("value=\"100\"", Page("EditProfile&profile=LIMITED"));
			Assert.Contains(L("Invalid Profile Value", L("CPU/Session Label")), Page("ApplyEditProfile&profile=LIMITED", L("CPU/Session Label"), "abc"));
			string[] password = { "Lock after Label", "5", "Lock for Label", "1", "Lock Label", "7", "Expire in Label", "60", "Keep Label", "unlimited",
				"Keep for Label", "unlimited", "Complexity function Label", "null" };
			for (int i = 0; i < password.Length; i += 2)
				password[i] = L(password[i]);
			Page("ApplyEditProfilePassword&profile=LIMITED", password);
			Assert.Contains("value=\"5\"", Page("EditProfilePassword&profile=LIMITED"));
			Page("EditProfile&profile=LIMITED", "command", "remove");
			Assert.DoesNotContain("LIMITED", Page("DisplayProfiles"));
		}

		[Fact]
		public void GrantsAndRevokesSystemPrivileges()
		{
			Login();
			Assert.Contains("label=\"CREATE SEQUENCE\"", Page("AddPrivilege&userid=SCOTT"));
			Page("AddPrivilege&userid=SCOTT&syspriv=CREATE SEQUENCE", "command", "grant");
			Assert.Contains("label=\"CREATE SEQUENCE\"", Page("ViewSystemPrivileges&userid=SCOTT"));
			Page("ViewSystemPrivileges&userid=SCOTT&priv=CREATE SEQUENCE", "command", "revoke");
			Assert.DoesNotContain("CREATE SEQUENCE", Page("ViewSystemPrivileges&userid=SCOTT"));
		}

		[Fact]
		public void GrantsSetsAndRevokesRoles()
		{
			Login();
			Assert.Contains("label=\"RESOURCE\"", Page("ViewRoles&userid=SCOTT"));
			Assert.Contains("grole=DBA", Page("AddRole&userid=SCOTT"));
			Assert.Contains("label=\"" + L("Default Label") + "\" value=\"true\"", Page("SelectRole&userid=SCOTT&grole=DBA"));
			Page("ApplySelectRole&userid=SCOTT&grole=DBA", L("Default Label"), "false", L("Admin Option Label"), "true");
			Assert.Equal("YES NO", string.Join(" ", Rows("select ADMIN_OPTION, DEFAULT_ROLE from DBA_ROLE_PRIVS where GRANTEE = 'SCOTT' and GRANTED_ROLE = 'DBA'").Rows[0].ItemArray));
			Assert.Equal("YES", Rows("select DEFAULT_ROLE from DBA_ROLE_PRIVS where GRANTEE = 'SCOTT' and GRANTED_ROLE = 'CONNECT'").Rows[0][0]);
			Page("SelectRole&userid=SCOTT&grole=DBA", "command", "revoke");
			Assert.DoesNotContain("DBA", Page("ViewRoles&userid=SCOTT"));
		}

		[Fact]
		public void CreatesEditsAndRemovesTablespaces()
		{
			Login();
			Assert.Contains("label=\"USERS (20%)\"", Page("DisplayTablespaces"));
			Assert.Contains("value=\"5\"", Page("DisplayTablespace&tablespace=USERS"));
			Page("CreateTablespace", L("Name"), "DATA", L("Datafile Name"), "C:\\ORADATA\\DATA01.DBF", L("Datafile Size"), "10", L("Status"), "",
				L("Type"), L("Permanent"), L("Segment Space Management"), "AUTO", L("Logging Enabled"), "LOGGING");
			Assert.Contains("label=\"DATA (0%)\"", Page("DisplayTablespaces"));
			Page("ApplyTablespace&tablespace=DATA", L("Logging Enabled"), "NOLOGGING", L("Read Only"), "true", L("Status"), "ONLINE");
			Assert.Equal("READ ONLY NOLOGGING", string.Join(" ", Rows("select STATUS, LOGGING from DBA_TABLESPACES where TABLESPACE_NAME = 'DATA'").Rows[0].ItemArray));
			Page("RemoveTablespace&tablespace=DATA", "command", "remove");
			Assert.Empty(Rows("select * from dba_data_files where TABLESPACE_NAME = 'DATA'").Rows);
		}

		[Fact]
		public void ShowsEditsAndAddsDataFiles()
		{
			Login();
			Assert.Contains("label=\"USERS01.DBF (20%)\"", Page("DisplayDatafiles&tablespace=USERS"));
			Assert.Contains("value=\"C:\\ORACLE\\ORADATA\\ORCL\\USERS01.DBF\"", Page("DisplayDatafile&tablespace=USERS&datafile=4"));
			Page("ApplyDatafile&tablespace=USERS&datafile=4", L("Name"), "D:\\USERS01.DBF", L("File Size"), "8");
			Assert.Equal("D:\\USERS01.DBF 8388608", string.Join(" ", Rows("select FILE_NAME, BYTES from dba_data_files where FILE_ID = 4").Rows[0].ItemArray));
			Page("CreateDatafile&tablespace=USERS", L("Name"), "D:\\USERS02.DBF", L("File Size"), "2", L("Reuse Existing File"), "false");
			Assert.Contains("USERS02.DBF (0%)", Page("DisplayDatafiles&tablespace=USERS"));
		}

		[Fact]
		public void BrowsesSchemasAndTablesAndDropsATable()
		{
			Login();
			string schemas = Page("DisplaySchemas");
			Assert.Contains("label=\"SCOTT\"", schemas);
			Assert.DoesNotContain("PUBLIC", schemas);
			Assert.Contains("label=\"DEPT\"", Page("DisplayTables&schema=SCOTT"));
			Assert.Contains("value=\"USERS\"", Page("DisplayTable&schema=SCOTT&table=DEPT"));
			Assert.Contains("DEPTNO", Page("DisplayTableColumns&schema=SCOTT&table=DEPT"));
			Assert.Contains("value=\"7980\"", Page("DisplayTableStatistics&schema=SCOTT&table=DEPT"));
			Page("RemoveTable&schema=SCOTT&table=DEPT", "command", "remove");
			Assert.DoesNotContain("DEPT<", Page("DisplayTables&schema=SCOTT").Replace("\"", "<"));
		}

		[Fact]
		public void CreatesEditsAndRemovesViews()
		{
			Login();
			Assert.Contains("value=\"&quot;DNAME&quot;\"", Page("DisplayView&schema=SCOTT&view=DEPT_NAMES"));
			Page("CreateView&schema=SCOTT", L("Name"), "PLACES", L("Query Text"), "select loc from scott.dept", L("Aliases"), "", L("Replace if Exists"), "false");
			Assert.Contains("label=\"PLACES\"", Page("DisplayViews&schema=SCOTT"));
			Page("ApplyView&schema=SCOTT&view=PLACES", L("Aliases"), "\"CITY\"", L("Query Text"), "select loc from scott.dept");
			Assert.Equal("CHICAGO", Rows("select min(CITY) from scott.places").Rows[0][0]);
			Page("RemoveView&schema=SCOTT&view=PLACES", "command", "remove");
			Assert.DoesNotContain("PLACES", Page("DisplayViews&schema=SCOTT"));
		}

		[Fact]
		public void CreatesEditsAndRemovesProcedures()
		{
			Login();
			Assert.Contains("value=\" (pct IN NUMBER)&#xA;as&#xA;begin", Page("DisplayProcedure&schema=SCOTT&procedure=RAISE_ALL"));
			Page("CreateProcedure&schema=SCOTT", L("Name"), "NOTHING", L("Source"), "as\nbegin\n null;\nend;");
			Page("ApplyProcedure&schema=SCOTT&procedure=NOTHING", L("Source"), "as\nbegin\n commit;\nend;");
			Assert.Contains("value=\" as&#xA;begin&#xA; commit;&#xA;end;\"", Page("DisplayProcedure&schema=SCOTT&procedure=NOTHING"));
			Page("RemoveProcedure&schema=SCOTT&procedure=NOTHING", "command", "remove");
			Assert.DoesNotContain("NOTHING", Page("DisplayProcedures&schema=SCOTT"));
		}

		[Fact]
		public void CreatesEditsAndRemovesSequences()
		{
			Login();
			Assert.Contains("label=\"DEPT_SEQ\"", Page("DisplaySequences&schema=SCOTT"));
			Page("CreateSequence&schema=SCOTT", L("Name"), "ORDERS", L("Type"), "+", L("Interval"), "5", L("Initial"), "10", L("Maximum"), "1000",
				L("Minimum"), "1", L("Cycle Values"), "false", L("Cache"), L("Default"), L("Order Values"), "true");
			Assert.Contains("value=\"1000\"", Page("DisplaySequence&schema=SCOTT&sequence=ORDERS"));
			Page("ApplySequence&schema=SCOTT&sequence=ORDERS", L("Type"), "-", L("Interval"), "2", L("Maximum"), "500", L("Minimum"), "1",
				L("Cycle Values"), "true", L("Cache"), L("No Cache"), L("Order Values"), "false");
			Assert.Equal("-2 500 Y 0 10", string.Join(" ", Rows("select INCREMENT_BY, MAX_VALUE, CYCLE_FLAG, CACHE_SIZE, LAST_NUMBER from DBA_SEQUENCES where SEQUENCE_NAME = 'ORDERS'").Rows[0].ItemArray));
			Page("RemoveSequence&schema=SCOTT&sequence=ORDERS", "command", "remove");
			Assert.DoesNotContain("ORDERS", Page("DisplaySequences&schema=SCOTT"));
		}
	}
}
