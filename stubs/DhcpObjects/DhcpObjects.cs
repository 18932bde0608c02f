// Stand-in for the DHCP server COM library DhcpObjects and for the DHCP service of a managed server:
// each server's scopes, superscopes, exclusions, reservations and options live in one data file,
// <DHCP_DATA or the folder of this assembly>/<address>.dhcp.xml, which Update, Delete, Add and Remove
// write back. Collections are 1-based as in the COM library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace DhcpObjects {
	public interface Manager {
		ServerCollection Servers { get; }
	}

	public class ManagerClass : Manager {
		public ServerCollection Servers { get { return new ServerCollection(); } }
	}

	public class ServerCollection {
		public Server Connect(string address) {
			string folder = Environment.GetEnvironmentVariable("DHCP_DATA");
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(Server).Assembly.Location);
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, address + ".dhcp.xml");
			Server server = new Server();
			if (File.Exists(file))
				using (FileStream s = File.OpenRead(file))
					server = (Server) Server.serializer.ReadObject(s);
			server.Attach(file);
			return server;
		}
	}

	/// <summary>A list numbered from 1, as the COM collections are.</summary>
	[CollectionDataContract(Namespace = "")]
	public class DhcpCollection<T> : List<T> {
		internal Func<T> create;

		public new T this[int index] {
			get {
				if (index < 1 || index > Count)
					throw new COMException("The index is out of range.", unchecked((int) 0x8002000B));
				return base[index - 1];
			}
		}

		public T CreateNew() {
			return create();
		}

		public void Remove(int index) {
			RemoveAt(index - 1);
		}
	}

	[DataContract(Namespace = "")]
	public class Server {
		internal static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Server));
		private string file;
		[DataMember] private DhcpCollection<Scope> scopes = new DhcpCollection<Scope>();
		[DataMember] private DhcpCollection<SuperScope> superScopes = new DhcpCollection<SuperScope>();
		[DataMember] private DhcpCollection<OptionInfo> defaultOptions = new DhcpCollection<OptionInfo> {
			new OptionInfo(3, "Router"), new OptionInfo(6, "DNS Servers"), new OptionInfo(15, "DNS Domain Name"), new OptionInfo(51, "Lease")
		};

		public DhcpCollection<Scope> Scopes { get { return scopes; } }
		public DhcpCollection<SuperScope> SuperScopes { get { return superScopes; } }
		public DhcpCollection<OptionInfo> DefaultOptions { get { return defaultOptions; } }

		internal void Attach(string file) {
			this.file = file;
			scopes.create = () => new Scope().Attach(this);
			superScopes.create = () => new SuperScope { server = this, scopes = new DhcpCollection<Scope>() };
			foreach (Scope scope in scopes)
				scope.Attach(this);
			foreach (SuperScope superScope in superScopes)
				superScope.server = this;
		}

		internal void Save() {
			using (FileStream s = File.Create(file))
				serializer.WriteObject(s, this);
		}

		public void Disconnect() {
			file = null;
		}

		internal static uint Parse(string address) {
			IPAddress ip;
			if (address == null || !IPAddress.TryParse(address, out ip) || ip.GetAddressBytes().Length != 4)
				throw new COMException("The address '" + address + "' is not valid.", unchecked((int) 0x80070057));
			byte[] b = ip.GetAddressBytes();
			return (uint) (b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
		}

		internal static void Fail(string message) {
			throw new COMException(message, unchecked((int) 0x80004005));
		}
	}

	[DataContract(Namespace = "", IsReference = true)]
	public class Scope {
		internal Server server;
		[DataMember] public string Name, StartAddress, EndAddress, Mask, Comment;
		[DataMember] public bool Active;
		[DataMember] private DhcpCollection<OptionValue> options = new DhcpCollection<OptionValue>();
		[DataMember] private DhcpCollection<Exclusion> exclusions = new DhcpCollection<Exclusion>();
		[DataMember] private DhcpCollection<Reservation> reservations = new DhcpCollection<Reservation>();

		public DhcpCollection<OptionValue> Options { get { return options; } }
		public DhcpCollection<Exclusion> Exclusions { get { return exclusions; } }
		public DhcpCollection<Reservation> Reservations { get { return reservations; } }

		/// <summary>The subnet address: the start address masked by the subnet mask.</summary>
		public string Address {
			get {
				uint a = Server.Parse(StartAddress) & Server.Parse(Mask);
				return new IPAddress(new[] { (byte) (a >> 24), (byte) (a >> 16), (byte) (a >> 8), (byte) a }).ToString();
			}
		}

		internal Scope Attach(Server server) {
			this.server = server;
			options.create = () => new OptionValue { scope = this };
			exclusions.create = () => new Exclusion { scope = this };
			reservations.create = () => new Reservation { scope = this };
			foreach (OptionValue o in options) o.scope = this;
			foreach (Exclusion e in exclusions) e.scope = this;
			foreach (Reservation r in reservations) r.scope = this;
			return this;
		}

		internal bool Holds(string address) {
			uint a = Server.Parse(address);
			return a >= Server.Parse(StartAddress) && a <= Server.Parse(EndAddress);
		}

		/// <summary>Checks the range (one subnet, start before end, no overlap with another scope) and stores the scope.</summary>
		public void Update() {
			uint start = Server.Parse(StartAddress), end = Server.Parse(EndAddress), mask = Server.Parse(Mask);
			if (start > end || (start & mask) != (end & mask))
				Server.Fail("The scope range " + StartAddress + " - " + EndAddress + " is not valid for mask " + Mask + ".");
			foreach (Scope other in server.Scopes)
				if (other != this && start <= Server.Parse(other.EndAddress) && end >= Server.Parse(other.StartAddress))
					Server.Fail("The scope range overlaps the scope " + other.Address + ".");
			if (!server.Scopes.Contains(this))
				server.Scopes.Add(this);
			server.Save();
		}

		public void Delete() {
			server.Scopes.Remove(this);
			foreach (SuperScope superScope in server.SuperScopes.ToArray()) {
				superScope.Scopes.Remove(this);
				if (superScope.Scopes.Count == 0)
					server.SuperScopes.Remove(superScope);
			}
			server.Save();
		}
	}

	[DataContract(Namespace = "")]
	public class SuperScope {
		internal Server server;
		[DataMember] public string Name;
		[DataMember] internal DhcpCollection<Scope> scopes;

		public DhcpCollection<Scope> Scopes { get { return scopes; } }

		/// <summary>Stores the superscope; a scope belongs to one superscope only, and an empty superscope is removed.</summary>
		public void Update() {
			if (string.IsNullOrEmpty(Name))
				Server.Fail("The superscope has no name.");
			foreach (SuperScope other in server.SuperScopes.ToArray())
				if (other != this) {
					if (other.Name == Name)
						Server.Fail("The superscope '" + Name + "' already exists.");
					other.scopes.RemoveAll(s => scopes.Contains(s));
					if (other.scopes.Count == 0)
						server.SuperScopes.Remove(other);
				}
			server.SuperScopes.Remove(this);
			if (scopes.Count > 0)
				server.SuperScopes.Add(this);
			server.Save();
		}
	}

	[DataContract(Namespace = "")]
	public class OptionValue {
		internal Scope scope;
		[DataMember] public int ID;
		[DataMember] public object Value;

		public void Update() {
			if (!scope.Options.Contains(this))
				scope.Options.Add(this);
			scope.server.Save();
		}
	}

	[DataContract(Namespace = "")]
	public class OptionInfo {
		[DataMember] public int ID;
		[DataMember] public string Name;
		[DataMember] public object Value;

		internal OptionInfo(int id, string name) {
			ID = id;
			Name = name;
		}
	}

	[DataContract(Namespace = "")]
	public class Exclusion {
		internal Scope scope;
		[DataMember] public string StartAddress, EndAddress;

		/// <summary>Stores the range, which must lie inside the scope's range.</summary>
		public void Update() {
			if (!scope.Holds(StartAddress) || !scope.Holds(EndAddress) || Server.Parse(StartAddress) > Server.Parse(EndAddress))
				Server.Fail("The exclusion range is not inside the scope.");
			if (!scope.Exclusions.Contains(this))
				scope.Exclusions.Add(this);
			scope.server.Save();
		}

		public void Delete() {
			scope.Exclusions.Remove(this);
			scope.server.Save();
		}
	}

	[DataContract(Namespace = "")]
	public class Reservation {
		internal Scope scope;
		[DataMember] public string Name, Address, UniqueID, Comment;

		/// <summary>Stores the reservation; its address must lie in the scope, and no other reservation may have its address or hardware address.</summary>
		public void Update() {
			if (!scope.Holds(Address))
				Server.Fail("The address " + Address + " is not inside the scope.");
			foreach (Reservation other in scope.Reservations)
				if (other != this && (other.Address == Address || string.Equals(other.UniqueID, UniqueID, StringComparison.OrdinalIgnoreCase)))
					Server.Fail("The address or the hardware address is already reserved.");
			if (!scope.Reservations.Contains(this))
				scope.Reservations.Add(this);
			scope.server.Save();
		}

		public void Delete() {
			scope.Reservations.Remove(this);
			scope.server.Save();
		}
	}
}
