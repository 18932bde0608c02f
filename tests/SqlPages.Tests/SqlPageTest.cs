using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Quamelor;
using Quamelor.MobileAdmin;
using SystemPages.Tests;

namespace SqlPages.Tests
{
	/// <summary>
	/// The SQL Server page of the sample server SAMPLESRV, whose default instance is the SQL Server stand-in on this
	/// machine (setting SQLServerAddress), with its sample data in the test's install folder.
	/// </summary>
	public abstract class SqlPageTest : SystemPageTest
	{
		static SqlServer.Server server;

		protected SqlPageTest()
		{
			server = new SqlServer.Server(Path.Combine(Home, "sql"), 0);
			server.Start();
			MobileAdminSettings.Instance.SetRegValue("SQLServerAddress", "127.0.0.1," + server.Port);
			// Mono writes registry changes a few seconds later; the work process must read them now.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MobileAdminSettings.RegistryKey, true))
				key.Flush();
		}

		public override void Dispose()
		{
			server.Stop();
			base.Dispose();
		}

		protected string Sql(string query, params string[] form)
		{
			return Page<MSSQLClient>("method=" + query, form);
		}

		/// <summary>A POST whose body is the text, as the console and the procedure editor send.</summary>
		protected string Post(string query, string text)
		{
			return Send<MSSQLClient>("server=SAMPLESRV&method=" + query, "POST", new NameValueCollection(), Encoding.ASCII.GetBytes(text));
		}

		protected string Login(string password = "Sample#2008")
		{
			return Sql("DoLogin", L("Authentication mode"), L("Use SQL Server authentication"), L("Login Name"), "sa", L("Password"), password);
		}

		/// <summary>The first column of a query's rows on the stand-in, as sa.</summary>
		protected static List<string> Rows(string database, string sql)
		{
			List<string> rows = new List<string>();
			using (SqlConnection connection = new SqlConnection("Server=127.0.0.1," + server.Port + ";User ID=sa;Password=Sample#2008;Pooling=false;Database=" + database)) {
				connection.Open();
				using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
					while (reader.Read())
						rows.Add(reader.GetValue(0).ToString());
			}
			return rows;
		}
	}
}
