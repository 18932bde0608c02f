using Xunit;

namespace SqlPages.Tests
{
	public class DatabaseTests : SqlPageTest
	{
		public DatabaseTests()
		{
			Login();
		}

		string Db(string query, params string[] form)
		{
			return Sql(query + "&database=Sales", form);
		}

		[Fact]
		public void ListsDatabasesAndShowsProperties()
		{
			Assert.Contains("database=Sales\"", Sql("Databases"));
			string properties = Db("DatabaseProperties");
			Assert.Contains("label=\"" + L("Size") + "\" value=\"4.00 MB\"", properties);
			Assert.Contains("label=\"" + L("Number of users") + "\" value=\"1\"", properties);
		}

		[Fact]
		public void AddsChangesAndDeletesADataFile()
		{
			Assert.Contains("<item label=\"PRIMARY\"", Db("AddDataFile"));
			Db("CreateDataFile", L("File Name"), "Sales_Data2", L("Location"), @"D:\Data\Sales2.ndf", L("Space allocated"), "2",
				L("Filegroup"), "PRIMARY", L("Growth"), "10 %", L("Maximum file size"), "Unlimited");
			Assert.Contains("Sales_Data2 (2 MB)", Db("DataFiles"));
			Db("DataFile&file=Sales_Data2", L("Space allocated"), "5", L("Growth"), "10%", L("Maximum file size"), "Unlimited");
			Assert.Equal(new[] { "5120 KB" }, Rows("Sales", "select size from sysfiles where name = 'Sales_Data2'"));
			Db("DataFile&file=Sales_Data2", "command", "delete");
			Assert.DoesNotContain("Sales_Data2", Db("DataFiles"));
		}

		[Fact]
		public void AddsChangesAndDeletesALogFile()
		{
			Db("CreateLogFile", L("File Name"), "Sales_Log2", L("Location"), @"D:\Data\Sales_log2.ldf", L("Space allocated"), "1",
				L("Growth"), "10 %", L("Maximum file size"), "Unlimited");
			Assert.Contains("Sales_Log2 (1 MB)", Db("TransactionLog"));
			Db("LogFile&file=Sales_Log2", L("Space allocated"), "1", L("Growth"), "512 KB", L("Maximum file size"), "Unlimited");
			Assert.Equal(new[] { "512 KB" }, Rows("Sales", "select growth from sysfiles where name = 'Sales_Log2'"));
			Db("LogFile&file=Sales_Log2", "command", "delete");
			Assert.DoesNotContain("Sales_Log2", Db("TransactionLog"));
		}

		[Fact]
		public void ShowsTablesTheirDesignAndData()
		{
			Assert.Contains("table=Customers\"", Db("Tables"));
			Assert.Contains("CompanyName", Db("Table&table=Customers"));
			Assert.Contains("Alfreds Futterkiste", Db("TableData&table=Customers"));
		}

		[Fact]
		public void ShowsViews()
		{
			Assert.Contains("label=\"London Customers\"", Db("Views"));
			Assert.Contains("WHERE City = 'London'", Db("View&view=London%20Customers"));
		}

		[Fact]
		public void ViewsAltersCreatesAndDeletesStoredProcedures()
		{
			Assert.Contains("sp=CustOrderCount\"", Db("StoredProcedures"));
			Assert.Contains("SELECT COUNT(*) FROM Orders", Db("StoredProcedure&sp=CustOrderCount"));
			Post("StoredProcedure&database=Sales&sp=CustOrderCount", "CREATE PROCEDURE CustOrderCount AS\nSELECT COUNT(*) FROM Orders");
			Assert.Equal(new[] { "CREATE PROCEDURE CustOrderCount AS\nSELECT COUNT(*) FROM Orders" },
				Rows("Sales", "select text from sysprocedures where name = 'CustOrderCount'"));
			Assert.Contains("Incorrect syntax", Post("StoredProcedure&database=Sales&sp=CustOrderCount", "CREATE PROCEDURE CustOrderCount"));
			Post("NewStoredProcedure&database=Sales", "CREATE PROCEDURE TopCustomer AS SELECT 1");
			Assert.Contains("sp=TopCustomer\"", Db("StoredProcedures"));
			Db("DeleteStoredProcedure&sp=TopCustomer", "command", "delete");
			Assert.DoesNotContain("sp=TopCustomer\"", Db("StoredProcedures"));
		}

		[Fact]
		public void RunsQueriesFromTheConsole()
		{
			Assert.Contains("<console", Db("SQLQuery"));
			Assert.Contains("CompanyName\n\nAlfreds Futterkiste\nAround the Horn", Post("SQLQuery&database=Sales", "select CompanyName from Customers"));
			Assert.Contains(L("Query rows", "3"), Post("SQLQuery&database=Sales", "update Customers set City = 'Paris'"));
			Assert.Contains("Invalid object name 'Nope'.", Post("SQLQuery&database=Sales", "select * from Nope"));
		}
	}
}
