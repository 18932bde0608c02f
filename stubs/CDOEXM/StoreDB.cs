// Stand-in for CDOEXM's Exchange server and store objects (ExchangeServer, MailboxStoreDB, PublicStoreDB, opened through
// their DataSource) and for the three ADODB enums DataSource.Open takes. An Exchange server's version and each store's
// mount state live in one data file, <CDOEXM_DATA or the folder of this assembly>/cdoexm.xml: <server dn version/> and
// <store dn status="online|offline"/>, found by the object's distinguished name in the directory; Mount and Dismount
// write the state back.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace ADODB
{
	public enum ConnectModeEnum { adModeReadWrite = 3 }
	public enum RecordCreateOptionsEnum { adFailIfNotExists = -1 }
	public enum RecordOpenOptionsEnum { adOpenAsync = 0x1000 }
}

namespace CDOEXM
{
	public enum CDOEXMStoreDBStatus { cdoexmOnline = 0, cdoexmOffline = 1 }

	public interface IDataSource
	{
		void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions,
			ADODB.RecordOpenOptionsEnum Options, string UserName, string Password);
	}

	public interface ExchangeServer
	{
		IDataSource DataSource { get; }
		string ExchangeVersion { get; }
	}

	public interface MailboxStoreDB
	{
		IDataSource DataSource { get; }
		CDOEXMStoreDBStatus Status { get; }
		void Mount(int Timeout);
		void Dismount(int Timeout);
	}

	public interface PublicStoreDB
	{
		IDataSource DataSource { get; }
		CDOEXMStoreDBStatus Status { get; }
		void Mount(int Timeout);
		void Dismount(int Timeout);
	}

	public class ExchangeServerClass : ExchangeServer
	{
		readonly StoreData data = new StoreData("server");
		public IDataSource DataSource { get { return data; } }
		public string ExchangeVersion { get { return data.Get("version"); } }
	}

	public class MailboxStoreDBClass : MailboxStoreDB
	{
		readonly StoreData data = new StoreData("store");
		public IDataSource DataSource { get { return data; } }
		public CDOEXMStoreDBStatus Status { get { return data.Status; } }
		public void Mount(int Timeout) { data.Set("status", "online"); }
		public void Dismount(int Timeout) { data.Set("status", "offline"); }
	}

	public class PublicStoreDBClass : PublicStoreDB
	{
		readonly StoreData data = new StoreData("store");
		public IDataSource DataSource { get { return data; } }
		public CDOEXMStoreDBStatus Status { get { return data.Status; } }
		public void Mount(int Timeout) { data.Set("status", "online"); }
		public void Dismount(int Timeout) { data.Set("status", "offline"); }
	}

	/// <summary>The opened object's element in the data file.</summary>
	internal class StoreData : IDataSource
	{
		readonly string kind;
		string file;
		XmlDocument doc;
		XmlElement element;

		internal StoreData(string kind)
		{
			this.kind = kind;
		}

		// The URL is LDAP://server/DN; an object the file does not hold does not exist.
		public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions,
			ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string folder = Environment.GetEnvironmentVariable("CDOEXM_DATA");
			if (String.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(StoreData).Assembly.Location);
			file = Path.Combine(folder, "cdoexm.xml");
			string dn = SourceURL.Substring(SourceURL.IndexOf('/', SourceURL.IndexOf("//") + 2) + 1);
			doc = new XmlDocument();
			if (File.Exists(file))
				doc.Load(file);
			if (doc.DocumentElement != null)
				foreach (XmlElement candidate in doc.DocumentElement.SelectNodes(kind))
					if (String.Compare(candidate.GetAttribute("dn"), dn, true) == 0)
						element = candidate;
			if (element == null)
				throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
		}

		XmlElement Opened
		{
			get
			{
				if (element == null)
					throw new COMException("The object is not open.", unchecked((int)0x80004005));
				return element;
			}
		}

		internal CDOEXMStoreDBStatus Status
		{
			get { return Get("status") == "online" ? CDOEXMStoreDBStatus.cdoexmOnline : CDOEXMStoreDBStatus.cdoexmOffline; }
		}

		internal string Get(string name)
		{
			return Opened.GetAttribute(name);
		}

		internal void Set(string name, string value)
		{
			Opened.SetAttribute(name, value);
			doc.Save(file);
		}
	}
}
