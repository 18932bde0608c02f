/*
 * Probes one host for a fixed set of server roles and records which of them answer. The
 * four-argument doCheck builds a table of TestLogEntry records keyed by ServerType flags and marks
 * the entries that the user's policy denies. It then starts one worker thread for each permitted
 * probe: the WMI service list, the Active Directory RootDSE, WinNT ADSI, LDAP root DSE reads,
 * plain TCP connects, a TLS request, a DHCP connection and a WMI namespace. Each worker writes
 * into the shared entries and raises a shared counter when it ends. doCheck polls that counter for
 * up to TEST_TIMEOUT, then FinishTest ORs each found key into server.ServerType and builds the
 * text that GetLog returns.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.DirectoryServices;
using System.Management;
using System.Windows.Forms;

using Org.Mentalis.Security;
using Org.Mentalis.Security.Ssl;
using Novell.Directory.Ldap;

using System.Xml;

namespace Quamelor
{
	/// <summary>
	/// The test table, counter and credentials are instance fields shared by doCheck and all of its
	/// worker threads; a later doCheck call replaces the entries and resets the counter.
	/// </summary>
	public class ServerTester
	{
		/// <summary>
		/// FinishTest appends this text to a log section when the entry's permissionDenied flag is
		/// set, and it then omits the timed-out marker.
		/// </summary>
		private const string PERMISSION_DENIED_MESSAGE = "Permission denied by Mobile Admin";

		// user name and password to use for testing
		private ManagedUserInfo user;
		/// <summary>
		/// Used as both input and output: doCheck runs only when ServerType equals 1, then sets it
		/// to zero, and FinishTest ORs in the key of every found entry. Hostname is the target of
		/// every probe.
		/// </summary>
		private ManagedServerInfo server;

		/// <summary>
		/// Credentials passed to doCheck. They are used for the Active Directory and WinNT
		/// bindings, and for WMI when the host is remote and impersonate is off.
		/// </summary>
		private string strLogin;
		private string strPassword;
		/// <summary>
		/// When true, connectWMI sends no credentials and the RAS entry is marked found without any
		/// probe.
		/// </summary>
		public bool isLocal = false;

		//bit set of server tasks completed
		private byte status = 0;
		/// <summary>
		/// Limit in milliseconds (45 s) on the wait in doCheck; the two service enumerations also
		/// stop at this limit or 5 s before it. The byte status above counts finished workers and
		/// is compared with the number started.
		/// </summary>
		private static int TEST_TIMEOUT = 45 * 1000;

		/// <summary>
		/// Identity token of the thread that runs doCheck, captured only when impersonate is set,
		/// so that connectWMI can impersonate it on a worker thread.
		/// </summary>
		private IntPtr token;

		/// <summary>
		/// Set by a worker when an exception looks like a credential failure, matched by message
		/// text or error code; it stays null otherwise, and a later match overwrites an earlier
		/// one.
		/// </summary>
		public string loginError = null;

		/// <summary>
		/// When true, remote WMI connections use the captured token instead of strLogin and
		/// strPassword.
		/// </summary>
		private bool impersonate = false;

		// test results
		private class TestLog : ListDictionary
		{
			/// <summary>
			/// Typed view over the ListDictionary: reading a key that was never stored gives null,
			/// and assigning to an existing key replaces its entry.
			/// </summary>
			public TestLogEntry this[int key]
			{
				get{ return (TestLogEntry)base[key]; }
				set{ base[key] = value; }
			}
		}

		/// <summary>
		/// Result of one probe. The setters keep a fixed precedence: a denied entry ignores found,
		/// a found entry ignores description, and either one clears timedOut. Example: a prefilled
		/// description "x" sets timedOut to false; found = true then clears "x"; a later
		/// description = "y" is dropped.
		/// </summary>
		private class TestLogEntry
		{
			public string title = null;
			/// <summary>
			/// Stays true only while the entry has had neither a description nor found = true;
			/// FinishTest then prints the timed-out marker.
			/// </summary>
			public bool timedOut = true;
			
			private bool _permissionDenied = false;
			/// <summary>
			/// Setting this to true empties the description so that only the denial text is
			/// printed; found and timedOut are left as they were.
			/// </summary>
			public bool permissionDenied
			{
				get
				{
					return _permissionDenied;
				}
				set
				{
					if(value)
					{
						_description = ""; //you don't want both types of results displayed
					}
					_permissionDenied = value;
				}
			}
            private bool _found = false;
            /// <summary>
            /// Ignored entirely once permissionDenied is set. Setting it to true clears timedOut
            /// and the description; setting it to false only clears the flag.
            /// </summary>
            public bool found
            {
                get
                {
                    return _found;
                }
                set
                {
                    if(!permissionDenied)
                    {
                        if (value)
                        {
                            timedOut = false;
                            _description = "";
                        }
                        _found = value;
                    }
                }
            }
			private string _description = "";
			/// <summary>
			/// Ignored while found is true, so text written after a positive result, += appends
			/// included, is discarded. Any accepted value, even an empty string, clears timedOut.
			/// </summary>
			public string description
			{
				get
				{
					return _description;
				}
				set
				{
					if(!found)
					{
						timedOut = false;
						_description = value;				
					}

				}
			}
			public TestLogEntry(string title)
			{
				this.title = title;
			}
		}

		/// <summary>
		/// Keyed by ServerType flag values; FinishTest combines the found keys with OR, so each key
		/// acts as one bit of the mask.
		/// </summary>
		private TestLog testLog = new TestLog();

		/// <summary>
		/// Rebuilt from scratch by FinishTest and empty until a doCheck run reaches that point.
		/// </summary>
		private string strLog = "";
	
		public ServerTester(ManagedServerInfo msi)
		{
			server = msi;
		}

		public string GetLog()
		{
			return strLog;
		}

		/// <summary>
		/// FinishTest sets this to true when any entry was denied; nothing in this class sets it
		/// back to false.
		/// </summary>
		private bool permissionDenied = false;
		public bool WasPermissionDenied
		{
			get
			{
				return permissionDenied;
			}
		}

		/// <summary>
		/// Turns the entries into log text and the server type mask. It must run after the wait in
		/// doCheck because it reads whatever the workers have written by then.
		/// </summary>
		private void FinishTest()
		{
			strLog = "";

			// When DIRECTORY_SERVER and DIRECTORY_CLIENT are both found, the client result is
			// withdrawn. found = false must come first, because the description setter ignores
			// writes while found is true.
			if (this.testLog[ServerType.DIRECTORY_SERVER].found && this.testLog[ServerType.DIRECTORY_CLIENT].found)
			{
				this.testLog[ServerType.DIRECTORY_CLIENT].found = false;
				this.testLog[ServerType.DIRECTORY_CLIENT].description = "Cannot manage local user and groups on domain controller";
			} 
		    

			// Each section is the title line, then "Found", the denial text or timed-out marker,
			// and the description, run together without separators, followed by a blank line.
			foreach(int key in testLog.Keys)
			{
				TestLogEntry tle = testLog[key];

				strLog += tle.title + Environment.NewLine;
                
				if (tle.found)
				{
					strLog += "Found";

					// Only found entries add bits. For example, with WINDOWS and IIS found,
					// ServerType becomes WINDOWS | IIS, since doCheck set it to zero before the
					// probes.
					server.ServerType |= key;
				}
				// The denial text takes precedence over the timed-out marker; the description is
				// appended after either one.
				if (tle.permissionDenied)
				{
					permissionDenied = true;
					strLog += PERMISSION_DENIED_MESSAGE;
				}
                else if(tle.timedOut)
                {
                    strLog += "<timed out>";
                }
                if(tle.description.Length > 0)
				{
					strLog += tle.description;
				}
                strLog += Environment.NewLine + Environment.NewLine;
			}
		}

		/*
		 * Uses server.Policy to determine if the user has permission to access the given permission
		 * for this server
		 *
		 * @param permission parameters to give to HasPermission
		 */
		private bool HasPermission(params string[] permission)
		{
			// With no stored user, or no policy on the server, every permission is granted; the
			// policy is consulted only when both are present.
			if(user != null)
			{
				if(server.Policy == null)
				{
					return true;
				}

				return server.Policy.HasPermission(user, permission);
			}

			return true;
		}

		/*
		 * Stores a user and then calls doCheck(login, password)
		 */
		public void doCheck(string login, string password, ManagedUserInfo mui)
		{
			// The user stays stored on this instance and also applies to later calls through the
			// overloads that take no user.
			user = mui;
			doCheck(login, password);
		}

		/*
		 *  Runs all tests for this server, using the given login and password
		 */
		public void doCheck(string login, string password)
		{
			// Defaults to no impersonation.
			doCheck(login, password, false);
		}
		
		public void doCheck(string login, string password, bool impersonate)
		{
			// The target counts as local when this machine's computer name equals Hostname,
			// ignoring case; a host name given in another form, such as an address, does not
			// match.
			doCheck(login, password, impersonate, SystemInformation.ComputerName.ToLower() == server.Hostname.ToLower());
		}

		/**
		 *  isLocal: you should only pass this parameter as true if you can guarantee that the server is running on the Mobile Admin machine.
		 */
		public void doCheck(string login, string password, bool impersonate, bool isLocal)
		{
			// Stored before the ServerType check, so it changes even when the run is skipped.
			this.impersonate = impersonate;
			// Unless ServerType is exactly 1, everything is skipped, FinishTest included, and the
			// previous log and ServerType stay as they were.
			if(server.ServerType != 1)
			{
				return;
			}

            this.isLocal = isLocal;
			this.strLogin = login;
			this.strPassword = password;

			// operating system resources
			this.testLog[ServerType.WINDOWS] = new TestLogEntry("-----WMI-----");
			this.testLog[ServerType.ACTIVE_DIRECTORY] = new TestLogEntry("-----Active Directory-----");
			this.testLog[ServerType.DIRECTORY_CLIENT] = new TestLogEntry("-----WinNT-----");

			this.testLog[ServerType.BES] = new TestLogEntry("-----BES for Exchange-----");
			this.testLog[ServerType.DATABASE_MSSQL] = new TestLogEntry("-----SQL Server-----");
			this.testLog[ServerType.DATABASE_DOMINO] = new TestLogEntry("-----Domino-----");
			this.testLog[ServerType.BES_DOMINO] = new TestLogEntry("-----BES for Domino-----");
			this.testLog[ServerType.ILO] = new TestLogEntry("-----iLO-----");
			this.testLog[ServerType.DIRECTORY_NOVELL] = new TestLogEntry("-----Novell-----");

			this.testLog[ServerType.TERMSERV] = new TestLogEntry("-----Terminal Server-----");
			this.testLog[ServerType.ACEVIEW] = new TestLogEntry("-----RSA ACE Server-----");
			this.testLog[ServerType.IIS] = new TestLogEntry("-----IIS-----");
			this.testLog[ServerType.CLUSTER_NT] = new TestLogEntry("-----Cluster Server-----");
			this.testLog[ServerType.MAIL_EXCHANGE] = new TestLogEntry("-----Exchange-----");

			this.testLog[ServerType.DNS] = new TestLogEntry("-----Microsoft DNS-----");
			this.testLog[ServerType.DHCP] = new TestLogEntry("-----Microsoft DHCP-----");
			this.testLog[ServerType.RAS] = new TestLogEntry("-----Dial-Up/RAS-----");

			this.testLog[ServerType.DATABASE_ORACLE] = new TestLogEntry("-----Oracle-----");
			this.testLog[ServerType.CITRIX_ICA] = new TestLogEntry("-----Citrix-----");
			this.testLog[ServerType.BACKUP_EXEC] = new TestLogEntry("-----BackupExec-----");
            this.testLog[ServerType.VMWARE] = new TestLogEntry("-----VMware-----");

			// Default text shown if a probe never reports. Because a description clears timedOut,
			// these entries print this text instead of the timed-out marker; entries with no
			// default, such as WINDOWS or DHCP, print the marker until a probe writes to them.
			this.testLog[ServerType.BES].description = "No BlackBerry Server service found.";
			this.testLog[ServerType.ACEVIEW].description = "No service called 'acesrvc'.";
            this.testLog[ServerType.CLUSTER_NT].description = "No service called 'clussvc'.";
            this.testLog[ServerType.DATABASE_MSSQL].description = "No SQL Server service found.";
			this.testLog[ServerType.TERMSERV].description = "No Terminal Services service found.";
			this.testLog[ServerType.IIS].description = "No WWW or FTP services found";
			this.testLog[ServerType.DNS].description = "DNS Server service not found";
			this.testLog[ServerType.MAIL_EXCHANGE].description = "No ExchangeIS service found.";

			this.testLog[ServerType.CITRIX_ICA].description = "Citrix connection timed out.";
			this.testLog[ServerType.DATABASE_DOMINO].description = "Domino connection timed out.";
			this.testLog[ServerType.DATABASE_ORACLE].description = "Oracle connection timed out.";
			this.testLog[ServerType.BACKUP_EXEC].description = "Backup Exec not found.";
			this.testLog[ServerType.ILO].description = "iLO not found.";
            this.testLog[ServerType.VMWARE].description = "VMware not found.";


			// Reset after the entries exist and before any worker starts. The gate above
			// guarantees that ServerType was 1 until this point.
			status = 0;
			server.ServerType = 0;

			if(impersonate) //testing standard windows services
			{
				// Captured on the calling thread, because connectWMI runs on worker threads and
				// impersonates this token there.
				token = System.Security.Principal.WindowsIdentity.GetCurrent().Token;
			}

			//if user has none of the Windows permissions then the WMI test is denied
			TestLogEntry tle = this.testLog[ServerType.WINDOWS];
			// The WMI entry is denied only when every listed Windows permission is missing; one
			// granted permission keeps it open.
			tle.permissionDenied = 
				!HasPermission("Server", "Windows", "CommandPrompt") && 
				!HasPermission("Server", "Windows", "EventLogViewer") && 
				!HasPermission("Server", "Windows", "FileExplorer") && 
				!HasPermission("Server", "Windows", "NetSend") && 
				!HasPermission("Server", "Windows", "Ping") && 
				!HasPermission("Server", "Windows", "NSLookup") && 
				!HasPermission("Server", "Windows", "Printers") && 
				!HasPermission("Server", "Windows", "Restart") && 
				!HasPermission("Server", "Windows", "RunProgram") && 
				!HasPermission("Server", "Windows", "ScheduledTasks") && 
				!HasPermission("Server", "Windows", "Services") && 
				!HasPermission("Server", "Windows", "Shares") && 
				!HasPermission("Server", "Windows", "SystemInformation") && 
				!HasPermission("Server", "Windows", "TaskManager") && 
				!HasPermission("Server", "Windows", "Traceroute");

			//initialize permissions for the service tests
			this.testLog[ServerType.BES].permissionDenied = !HasPermission("Server", "BES");
			// These assignments run after the default descriptions, so a denial wipes the default
			// text and the section shows only the denial.
			this.testLog[ServerType.ACEVIEW].permissionDenied = !HasPermission("Server", "Windows", "RSA");
			this.testLog[ServerType.CLUSTER_NT].permissionDenied = !HasPermission("Server", "Windows", "Cluster");
			this.testLog[ServerType.MAIL_EXCHANGE].permissionDenied = !HasPermission("Server", "Windows", "Exchange");
			this.testLog[ServerType.IIS].permissionDenied = !HasPermission("Server", "Windows", "IIS");
			this.testLog[ServerType.DNS].permissionDenied = !HasPermission("Server", "Windows", "DNS");
			this.testLog[ServerType.TERMSERV].permissionDenied = !HasPermission("Server", "Windows", "TerminalServices");
			this.testLog[ServerType.DIRECTORY_CLIENT].permissionDenied = !HasPermission("Server", "Windows", "LocalUsersGroups");
			this.testLog[ServerType.DATABASE_MSSQL].permissionDenied = !HasPermission("Server", "Windows", "MSSQL");
			this.testLog[ServerType.BES_DOMINO].permissionDenied = !HasPermission("Server", "BES");
			this.testLog[ServerType.BACKUP_EXEC].permissionDenied = !HasPermission("Server", "BackupExec");
			this.testLog[ServerType.ILO].permissionDenied = !HasPermission("Server", "iLO");
            this.testLog[ServerType.VMWARE].permissionDenied = !HasPermission("Server", "VMware");

			// RAS is never probed. With permission it is found when the host is local and gets an
			// explanatory description otherwise; without permission it is denied.
			if (HasPermission("Server", "Windows", "DialUpConnections"))
			{
				if (isLocal)
					this.testLog[ServerType.RAS].found = true;
				else
					this.testLog[ServerType.RAS].description = "Only Dial-Up connections on the Mobile Admin server can be managed";
			} else
				this.testLog[ServerType.RAS].permissionDenied = true;

			// Counts the workers started, which the wait compares with status. checkThread is
			// reused for each start, and no thread is joined.
			int totalTests = 0;
			Thread checkThread = null;

			// One WMI worker covers every service-based entry, so it starts if any of them, or
			// WINDOWS, is still allowed; setting found on a denied entry leaves that entry denied.
			if (!this.testLog[ServerType.BES].permissionDenied ||
                !this.testLog[ServerType.ACEVIEW].permissionDenied ||
                !this.testLog[ServerType.CLUSTER_NT].permissionDenied ||
                !this.testLog[ServerType.MAIL_EXCHANGE].permissionDenied ||
                !this.testLog[ServerType.IIS].permissionDenied ||
                !this.testLog[ServerType.DNS].permissionDenied ||
                !this.testLog[ServerType.TERMSERV].permissionDenied ||
				!this.testLog[ServerType.DIRECTORY_CLIENT].permissionDenied ||
				!this.testLog[ServerType.DATABASE_MSSQL].permissionDenied ||
                !this.testLog[ServerType.WINDOWS].permissionDenied ||
				!this.testLog[ServerType.BES_DOMINO].permissionDenied ||
				!this.testLog[ServerType.BACKUP_EXEC].permissionDenied)
			{
				checkThread = new Thread( new ThreadStart(checkWMI) );
				checkThread.Start();
				totalTests++;
			}
			// Without the permission no thread starts and the entry is marked denied directly; the
			// probes below follow the same pattern.
			if(HasPermission("Server", "Windows", "ActiveDirectory"))
			{
				checkThread = new Thread( new ThreadStart(checkActiveDirectory) );
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.ACTIVE_DIRECTORY].permissionDenied = true;
			}

			// The WinNT worker looks for the same services through ADSI, so either worker can mark
			// an entry found. Its list omits WINDOWS and BES_DOMINO, which this worker never sets.
			if (!this.testLog[ServerType.BES].permissionDenied ||
                !this.testLog[ServerType.ACEVIEW].permissionDenied ||
                !this.testLog[ServerType.CLUSTER_NT].permissionDenied ||
                !this.testLog[ServerType.MAIL_EXCHANGE].permissionDenied ||
                !this.testLog[ServerType.IIS].permissionDenied ||
                !this.testLog[ServerType.DNS].permissionDenied ||
                !this.testLog[ServerType.TERMSERV].permissionDenied ||
				!this.testLog[ServerType.DATABASE_MSSQL].permissionDenied ||
				!this.testLog[ServerType.DIRECTORY_CLIENT].permissionDenied ||
				!this.testLog[ServerType.BACKUP_EXEC].permissionDenied)
			{
				checkThread = new Thread( new ThreadStart(checkWinNT) );
				checkThread.Start();
				totalTests++;
			}
			if(HasPermission("Server", "Domino"))
			{
				checkThread = new Thread( new ThreadStart(checkDomino) );
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.DATABASE_DOMINO].permissionDenied = true;
			}

			if (HasPermission("Server", "iLO"))
			{
				checkThread = new Thread( new ThreadStart(checkiLO) );
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.ILO].permissionDenied = true;
			}

			if(HasPermission("Server", "Novell"))
			{
				checkThread = new Thread( new ThreadStart(checkNovell) );
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.DIRECTORY_NOVELL].permissionDenied = true;
			}

			if(HasPermission("Server", "VMware"))
			{
				checkThread = new Thread (new ThreadStart (checkVMware));
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.VMWARE].permissionDenied = true;
			}

			if (HasPermission("Server", "Windows", "DHCP"))
			{
				checkThread = new Thread (new ThreadStart(checkDHCP));
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.DHCP].permissionDenied = true;
			}

			if (HasPermission("Server", "Citrix"))
			{
				checkThread = new Thread(new ThreadStart(checkCitrix));
				checkThread.Start();
				totalTests++;
			}
			else
			{
				this.testLog[ServerType.CITRIX_ICA].permissionDenied = true;
			}

			// The Oracle probe has no permission check and always runs, so totalTests is at least
			// 1.
			checkThread = new Thread(new ThreadStart(checkOracle));
			checkThread.Start();
			totalTests++;

			// Polls every 100 ms until all started workers finish or TEST_TIMEOUT passes. In the
			// default unchecked context the TickCount difference stays correct when the counter
			// wraps; workers still running at the limit are not stopped.
			int timeStart = Environment.TickCount;
			while(status < totalTests && (Environment.TickCount - timeStart < TEST_TIMEOUT) )
			{
				Thread.Sleep(100);
			}

			// Works with whatever results exist at this point; an entry that no worker wrote shows
			// its default text or the timed-out marker.
			FinishTest();
		}

		/*
		 * Tests that use the WMI service list: BES for Exchange, RSA ACE, Cluster, MSSQL, Exchange, IIS, DNS, Terminal Services, BES for Domino, Backup Exec
		 */
		private void checkWMI()
		{
			// Lists every Win32_Service instance over WMI and maps service names, or the
			// executable path, to entries. Reaching the enumeration shows that the WMI connection
			// and query worked.
			try
			{
				#region

				ManagementScope ms;
				int timeStart;
				ms = connectWMI(@"root\cimv2");
				timeStart = Environment.TickCount;

				System.Management.ManagementObjectSearcher managementSearcher = 
					new ManagementObjectSearcher(ms, new SelectQuery("select * from Win32_Service"));

				IEnumerator services = managementSearcher.Get().GetEnumerator();

				// Set before the enumeration, so a failure partway through still counts WMI as
				// reachable.
				this.testLog[ServerType.WINDOWS].found = true;

				// Stops once TEST_TIMEOUT has passed since the query was built, leaving later
				// services unchecked.
				while (services.MoveNext() && (Environment.TickCount - timeStart < TEST_TIMEOUT))
				{
					ManagementObject mo = (ManagementObject)services.Current;
					string serviceName = ((string)mo["Name"]).ToLower();

					this.testLog[ServerType.WINDOWS].description += serviceName;

					// An else-if chain, so each service matches at most one role. Names are
					// compared in lower case, with a prefix test for the two families whose
					// services have varying names.
					if (serviceName.StartsWith("blackberry server"))
					{
						this.testLog[ServerType.BES].found = true;
					}
					else if (serviceName.StartsWith("acesrvc"))
					{
						this.testLog[ServerType.ACEVIEW].found = true;
					}
					else if (serviceName == "clussvc")
					{
						this.testLog[ServerType.CLUSTER_NT].found = true;
					}
					else if( mo["PathName"] != null && ((string)mo["PathName"]).ToLower().IndexOf("sqlservr.exe") >= 0)
					{
						// Reached only for services whose name matched none of the checks above; a
						// service of any name whose path contains the executable name counts.
						this.testLog[ServerType.DATABASE_MSSQL].found = true;
					}
					else if (serviceName == "msexchangeis")
					{
						//found Exchange server, so subtract Domino found
						if((this.server.ServerType & ServerType.DATABASE_DOMINO) == ServerType.DATABASE_DOMINO)
						{
							// Subtracting equals clearing the bit only because the test above
							// confirmed that the bit is set; checkDomino makes the reverse check
							// on MAIL_EXCHANGE.
							this.server.ServerType -= ServerType.DATABASE_DOMINO;
						}
						this.testLog[ServerType.MAIL_EXCHANGE].found = true;
					}
					else if (serviceName == "w3svc" || serviceName == "msftpsvc")
					{
						this.testLog[ServerType.IIS].found = true;
					}
					else if (serviceName == "dns")
					{
						this.testLog[ServerType.DNS].found = true;
					}
					else if (serviceName == "termservice")
					{
						if( mo["StartMode"].ToString() == "Disabled" ) // is disabled, but might be viewable from WMI even if it's not running
						{
							this.testLog[ServerType.TERMSERV].description = "TermService is disabled";
						}
						else
						{
							// now check to make sure machine is a Terminal Server by checking the OS suite
							ManagementObjectSearcher osSearcher = 
								new ManagementObjectSearcher(ms, new SelectQuery("select * from Win32_OperatingSystem"));
							// A separate Win32_OperatingSystem query bounded by TEST_TIMEOUT; only
							// the first instance returned is examined.
							osSearcher.Options.Timeout = new System.TimeSpan(0,0,0,0,TEST_TIMEOUT);

							IEnumerator operatingSystem = osSearcher.Get().GetEnumerator();

							if (operatingSystem.MoveNext())
							{
								ManagementObject os = (ManagementObject)operatingSystem.Current;
								if (os["OSProductSuite"] != null )
								{
									// Unboxed as uint; if the provider returned another type the
									// cast throws, and the outer catch records the error under
									// WINDOWS.
									uint OSProductSuite = (uint)os["OSProductSuite"];
									
									// so that suitemask & VER_SUITE_TERMINAL (=16) gives non-zero if the server is Terminal Server
									if ((OSProductSuite & 16) != 0)
									{
										this.testLog[ServerType.TERMSERV].found = true;
									}
									else
									{
										this.testLog[ServerType.TERMSERV].description = "Terminal Server not found in OS product suite";
									}
								}
								else
								{
									this.testLog[ServerType.TERMSERV].description = "No OS product suite info found";
								}

							}
							else
							{
								this.testLog[ServerType.TERMSERV].description = "Couldn't read OS information";
							}
						}
					}

					else if (serviceName == "besagentcontroller")
					{
						this.testLog[ServerType.BES_DOMINO].found = true;
					}
					else if (serviceName == "backupexecrpcservice")
					{
						this.testLog[ServerType.BACKUP_EXEC].found = true;
					}

				}
				// Notes a run that came within 5 s of the limit, which covers enumerations cut off
				// by the loop condition.
				if( (Environment.TickCount - timeStart >= (TEST_TIMEOUT - 5 * 1000) ) )
				{
					this.testLog[ServerType.WINDOWS].description += " (Services test exceeded timeout)";
				}
				#endregion

			}
			catch (ManagementException me)
			{
				
				// Builds a report from the error code and every property of the WMI error object;
				// reading those properties can fail too, which the inner catch handles.
				string ret = "ErrorCode: " + me.ErrorCode + " Error Information: ";
				try
				{
					foreach (PropertyData field in me.ErrorInformation.Properties) 
					{
						ret += Environment.NewLine + "Name: " + field.Name + 
							"  Value: " + field.Value;
					}
				}
				catch (Exception) 
				{
					ret += "[Unable to get error information]";
				}
				ret += Environment.NewLine + "ManagementException: " + me.ToString();
				this.testLog[ServerType.WINDOWS].description += " " + ret;


				// Only a message containing "Access denied" is passed back as a login error; other
				// WMI errors stay in the log only.
				if (me.Message.IndexOf("Access denied") >= 0)
				{
					loginError = me.Message;
				}
			}
			catch (System.UnauthorizedAccessException e)
			{
				this.testLog[ServerType.WINDOWS].description += " UnauthorizedAccessException: " + e.ToString();
				
				loginError = e.Message;
			}
			catch (System.Runtime.InteropServices.COMException ce)
			{
				this.testLog[ServerType.WINDOWS].description += 
					" Error Code: " + ce.ErrorCode + "  COMException: " + ce.ToString();
				// This one COM error code is treated as a login error; the cast to uint lets the
				// signed ErrorCode be compared with the hex constant.
				if ( ((uint)ce.ErrorCode) == (uint) 0x8001011B )
				{
					loginError = ce.Message;
				} 
					
			}
			catch (Exception e)
			{
				this.testLog[ServerType.WINDOWS].description += " Exception: " + e.ToString();
			}
			finally
			{
				// Counts the worker as finished on every exit path, whether it succeeded or threw.
				status++;
			}
		}

		/*
		 * Tests:  if server is AD domain controller
		 */
		private void checkActiveDirectory()
		{
			// Decides whether the host is an Active Directory domain controller from its LDAP
			// RootDSE: a configurationNamingContext attribute means yes.
			try
			{
			#region

			DirectoryEntry rootDSE;
				
			try
			{
				// if can authenticate under login and password then it is a domain controller
				rootDSE = new DirectoryEntry("LDAP://" + server.Hostname + @"/RootDSE", strLogin, strPassword, 
					System.DirectoryServices.AuthenticationTypes.Secure | System.DirectoryServices.AuthenticationTypes.Sealing );
				string rootName = rootDSE.Name; // Mono reads the root DSE's attributes only on this first call
				// Counting the attribute's values rather than reading one covers an absent
				// attribute, which gives a count of zero.
				if (rootDSE.Properties["configurationNamingContext"].Count > 0)
				{
					// appears to be AD
					this.testLog[ServerType.ACTIVE_DIRECTORY].found = true;
				}
				else
				{
					this.testLog[ServerType.ACTIVE_DIRECTORY].description = "LDAP server responded, but didn't find configuationNamingContext, probably not Active Directory.";
				}
			}
			catch(System.Runtime.InteropServices.COMException ce)
			{
				// For the two listed codes the bind is retried without explicit credentials. If
				// the host still turns out to be AD, it is marked found and the error message is
				// stored in loginError.
				if(ce.ErrorCode == -2147023570 || //user credentials incorrect or not specified
					 ce.ErrorCode == -2147016664) //user has no permission
				{
					rootDSE = new DirectoryEntry("LDAP://" + server.Hostname + @"/RootDSE");
					if (rootDSE.Properties["configurationNamingContext"].Count > 0)
					{
						// appears to be AD
						this.testLog[ServerType.ACTIVE_DIRECTORY].found = true;
						this.testLog[ServerType.ACTIVE_DIRECTORY].description = "(" + ce.Message + ")";
						this.loginError = ce.Message;
					}
					else
					{
						this.testLog[ServerType.ACTIVE_DIRECTORY].description = "LDAP server responded, but didn't find configuationNamingContext, probably not Active Directory.";
					}
				}
				else
				{
					this.testLog[ServerType.ACTIVE_DIRECTORY].description = "Error Code: " + ce.ErrorCode + 
						Environment.NewLine + "Exception: " + ce.ToString();
				}	

			}
			// Mono's DirectoryEntry reports an unreachable host with its LDAP library's exception, not COMException.
			catch(Exception e)
			{
				// Any other failure, such as an unreachable host, is only logged, and the entry
				// stays not found.
				this.testLog[ServerType.ACTIVE_DIRECTORY].description = "Exception: " + e.ToString();
			}

			#endregion
			}
			finally
			{
				status++;
			}
		}

		/*
		 * Tests: WinNT ADSI and the services found through it
		 */
		private void checkWinNT()
		{
			// Binds to the host through the WinNT ADSI provider with the given credentials. If the
			// object is a computer, DIRECTORY_CLIENT is found and the child service objects are
			// matched the same way as in the WMI service list.
			try
			{
			#region

			DirectoryEntry localMachine;
			
			try
			{
				localMachine = new DirectoryEntry("WinNT://" + server.Hostname , strLogin, strPassword);
				string name = localMachine.Name;					//for some reason AD branch will still give an error without this line
				DirectoryEntries children = localMachine.Children;

				// Any other schema class is reported in the description instead.
				if (localMachine.SchemaClassName.ToLower() == "computer")
				{
					this.testLog[ServerType.DIRECTORY_CLIENT].found = true;


					//get list of services
                    int start = Environment.TickCount;
					IEnumerator enumerator = children.GetEnumerator();
					while(enumerator.MoveNext() && (System.Environment.TickCount - start < TEST_TIMEOUT - 5 * 1000) ) //give it 5 seconds to check final computer after timeout before giving up
					{
						DirectoryEntry child = (DirectoryEntry)enumerator.Current;
						if(child.SchemaClassName.ToLower() == "service")
						{
							string serviceName = child.Name.ToLower();

							if (serviceName.StartsWith("blackberry server"))
							{
								this.testLog[ServerType.BES].found = true;
							}
							else if (serviceName.StartsWith("acesrvc"))
							{
								this.testLog[ServerType.ACEVIEW].found = true;
							}
							else if(serviceName == "clussvc")
							{
								this.testLog[ServerType.CLUSTER_NT].found = true;
							}
							else if (child.Properties["Path"].Count > 0 && child.Properties["Path"][0].ToString().ToLower().IndexOf("sqlservr.exe") >= 0)
							{
								// Only the first value of Path is read, and only when the property
								// has a value.
								this.testLog[ServerType.DATABASE_MSSQL].found = true;
							}
							else if (serviceName == "msexchangeis")
							{
								//found Exchange server, so subtract Domino found
								if((this.server.ServerType & ServerType.DATABASE_DOMINO) == ServerType.DATABASE_DOMINO)
								{
									this.server.ServerType -= ServerType.DATABASE_DOMINO;
								}
								this.testLog[ServerType.MAIL_EXCHANGE].found = true;
							}
							else if (serviceName == "w3svc" || serviceName == "msftpsvc")
							{
								this.testLog[ServerType.IIS].found = true;
							}
							else if (serviceName == "dns")
							{
								this.testLog[ServerType.DNS].found = true;
							}
							else if (serviceName == "termservice")
							{
                                // A disabled service, or a host whose OperatingSystemVersion is
                                // "5.1", gets a description. Anything else counts as found,
                                // without the product suite check that checkWMI makes.
                                if(child.Properties["StartType"][0].ToString() == "4") //disabled
								{
									this.testLog[ServerType.TERMSERV].description = "TermService is disabled";
								}
								else if(localMachine.Properties["OperatingSystemVersion"].Value.ToString() == "5.1")
								{
									this.testLog[ServerType.TERMSERV].description = "Windows XP does not support Terminal Services";
								}
								else
								{
									this.testLog[ServerType.TERMSERV].found = true;
								}

							}
							else if (serviceName == "backupexecrpcservice")
							{
								this.testLog[ServerType.BACKUP_EXEC].found = true;
							}
						}
					}
					// The same 5 s margin check as in checkWMI, written to DIRECTORY_CLIENT.
					if( (System.Environment.TickCount - start >= (TEST_TIMEOUT - 5 * 1000) ) )
					{
						this.testLog[ServerType.DIRECTORY_CLIENT].description += " (Services test exceeded timeout)";
					}
				}
				else
				{
					this.testLog[ServerType.DIRECTORY_CLIENT].description = "SchemaClassName: " + localMachine.SchemaClassName;
				}
			}
			catch(Exception e)
			{
				this.testLog[ServerType.DIRECTORY_CLIENT].description += " Exception: " + e.ToString();

				// Searched for in the whole exception text, which includes inner exceptions, so
				// the code is matched wherever it appears.
				if(e.ToString().IndexOf("0x8007052E") >= 0)
				{
					loginError = e.Message;
				}
			}

			#endregion
			}
			finally
			{
				status++;
			}
		}


		/*
		 * Tests: iLO
		 */
        private void checkiLO()
		{
			// Starts from a negative result so that an early exit still leaves a description;
			// exception text is appended to it.
			testLog[ServerType.ILO].found = false;
			testLog[ServerType.ILO].description = "iLO XML ssl server not found";

			try
			{
				// TLS 1.0 client with no client certificate and CredentialVerification.None, so
				// the handshake does not depend on the certificate the host presents.
				SecureProtocol protocol = SecureProtocol.Tls1;
				SecurityOptions options = new SecurityOptions(protocol);
				options.Certificate = null;
				options.Entity = Org.Mentalis.Security.Ssl.ConnectionEnd.Client;
				options.VerificationType = Org.Mentalis.Security.Ssl.CredentialVerification.None;
				options.Verifier = null;
				options.Flags = SecurityFlags.Default;
				options.AllowedAlgorithms = SslAlgorithms.ALL;
				SecureTcpClient sslClient = new SecureTcpClient(server.Hostname, 443, options);

				// 4 s read limit; ReadToEnd below returns when the host closes the connection, or
				// throws when the limit expires.
				sslClient.ReceiveTimeout = 4000;
				if(sslClient == null) 
				{
					testLog[ServerType.ILO].description += ", could not create sslClient";
					return;
				}
				StreamReader sr = new StreamReader(sslClient.GetStream());

				// Sends a RIBCL document with fixed placeholder credentials. Any reply that
				// contains "RIBCL" counts as found, a login error included, because only the
				// presence of the protocol is tested.
				sendiLORequest(sslClient);
				String sslResult = sr.ReadToEnd();

				if(sslResult.IndexOf("RIBCL") != -1)
				{
					testLog[ServerType.ILO].found = true;
					testLog[ServerType.ILO].description = "iLO XML ssl server found";
				}
				if(sslResult.IndexOf("User login name was not found") != -1) //make another request and try again
				{
					sslClient = new SecureTcpClient(server.Hostname, 443, options);
					sendiLORequest(sslClient);
					sr = new StreamReader(sslClient.GetStream());
					sslResult = sr.ReadToEnd();
				}
				sslClient.Close();
			}
			catch(Exception e)
			{
				testLog[ServerType.ILO].description += " Exception: " + e.Message;
				// The finally block below still counts the worker after this return.
				return;
			}
			finally
			{
				status++;
			}
		}

		/*
		 * Called by iLO test 
		 */
		private void sendiLORequest(SecureTcpClient sslClient)
		{
			// Writes one RIBCL request straight to the TLS stream: LOGIN wraps USER_INFO, which
			// wraps an empty GET_USER, with version and placeholder credential attributes.
			XmlTextWriter xmlWriter = new XmlTextWriter(sslClient.GetStream(), null);
			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("RIBCL");
			xmlWriter.WriteAttributeString("VERSION",
				"2.22");
			xmlWriter.WriteStartElement("LOGIN");
			xmlWriter.WriteAttributeString("USER_LOGIN",
				"test for iLO");
			xmlWriter.WriteAttributeString("PASSWORD",
				"test for iLO");
			xmlWriter.WriteStartElement("USER_INFO");
			xmlWriter.WriteAttributeString("MODE",
				"write");
			xmlWriter.WriteStartElement("GET_USER");
			xmlWriter.WriteEndElement();
			// Closes every open element (USER_INFO, LOGIN, RIBCL) in one call.
			xmlWriter.WriteEndDocument();
			// A trailing CRLF written raw so it is not escaped; Flush pushes it to the socket
			// because the writer is never closed.
			xmlWriter.WriteRaw("\r\n");
			xmlWriter.Flush();
		}

		/*
		 * Tests: Novell
		 */
		private void checkNovell()
		{
			// Reads the root DSE anonymously, first over LDAPS on port 636, then over plain LDAP
			// on 389, and passes the result to searchNovell. The description is then rebuilt
			// around whatever searchNovell wrote.
			try
			{
				LdapSearchResults rms;
            
				try
				{
					LdapConnection  conn= new LdapConnection();
					conn.SecureSocketLayer=true;
					conn.Connect(server.Hostname, 636);
					// An empty base with scope 0 (base) and filter objectclass=* returns only the
					// root DSE entry; a null attribute list requests all attributes.
					rms = conn.Search("", 0, "(objectclass=*)", null, false);
					searchNovell(rms);
					// Prepends the session note to the text searchNovell wrote; the setter drops
					// it if the entry is already found.
					testLog[ServerType.DIRECTORY_NOVELL].description = "Successful Anonymous SSL session." + System.Environment.NewLine + testLog[ServerType.DIRECTORY_NOVELL].description;
				}// Problem with SSL port, return error and use clear port.
				catch( Exception e )
				{
					// Any failure on port 636, including one thrown from searchNovell, falls back
					// to 389; the SSL error text stays at the front of the description.
					testLog[ServerType.DIRECTORY_NOVELL].description = "Could not Anonymous SSL bind Exception: " + e.Message;
					try
					{
						LdapConnection  conn= new LdapConnection();
						// Plain-text fallback, because SecureSocketLayer is not set.
						conn.Connect(server.Hostname, 389);
						rms = conn.Search("", 0, "(objectclass=*)", null, false);
						searchNovell(rms);
						testLog[ServerType.DIRECTORY_NOVELL].description = "Could not Anonymous SSL bind Exception: " + e.Message + System.Environment.NewLine + "Successful Anonymous clear text session." + System.Environment.NewLine + testLog[ServerType.DIRECTORY_NOVELL].description;
					}
					catch( Exception e2 )
					{
						// Both attempts failed: both errors go into the description, followed by
						// "Not Found".
						testLog[ServerType.DIRECTORY_NOVELL].description = testLog[ServerType.DIRECTORY_NOVELL].description + System.Environment.NewLine + "Could not Anonymous bind to port 389 Exception: " + e2.Message;
						testLog[ServerType.DIRECTORY_NOVELL].description = testLog[ServerType.DIRECTORY_NOVELL].description + System.Environment.NewLine + "Not Found " ;
					}
				}
			}
			finally
			{
				status++;
			}

		}

		private void searchNovell(LdapSearchResults lsr)
		{
			// Looks only at the first search result. A vendorName starting with the expected
			// prefix counts as found; without vendorName, an entry that has no objectClass and
			// whose subschemaSubentry is exactly cn=schema is accepted as well.
			LdapEntry ln = lsr.next();
			if (ln.getAttribute("vendorName") != null)
			{
				if(ln.getAttribute("vendorName").StringValue.StartsWith("Novell")) //vendorName: Novell Inc.
				{
					testLog[ServerType.DIRECTORY_NOVELL].found = true;
				}
				else
				{
					testLog[ServerType.DIRECTORY_NOVELL].description = "Wrong vendor: " + ln.getAttribute("vendorName").StringValue;
				}
			}
			else
			{
				// If subschemaSubentry is absent this line throws, and checkNovell treats the
				// exception as a failed attempt on that port.
				if (ln.getAttribute("objectClass") == null && ln.getAttribute("subschemaSubentry").StringValue == "cn=schema")
				{
					testLog[ServerType.DIRECTORY_NOVELL].found = true;
				}
				else
				{
					testLog[ServerType.DIRECTORY_NOVELL].description = "Not Found.";
					if (ln.getAttribute("subschemaSubentry") != null) 
					{
						testLog[ServerType.DIRECTORY_NOVELL].description += "\n  subschemaSubentry: " + ln.getAttribute("subschemaSubentry").StringValue;
					}
					if (ln.getAttribute("objectClass") != null) 
					{
						testLog[ServerType.DIRECTORY_NOVELL].description += "\n  objectClass: " + ln.getAttribute("objectClass").StringValue;
					}
				}
			}
		}

		/*
		 * Tests: Domino client
		 */
		private void checkDomino()
		{
			try
			{
				// Success means only a TCP connect to port 1352 followed by an immediate close; no
				// protocol exchange takes place.
				TcpClient client=new TcpClient(); 
				try
				{
					client.Connect(server.Hostname, 1352); 
					client.Close(); 
					// Not marked found when server.ServerType already has the MAIL_EXCHANGE bit;
					// the reverse check is in checkWMI and checkWinNT.
					if((this.server.ServerType & ServerType.MAIL_EXCHANGE) != ServerType.MAIL_EXCHANGE)
					{	
						this.testLog[ServerType.DATABASE_DOMINO].found = true;
					}
					else
					{
						this.testLog[ServerType.DATABASE_DOMINO].description = "Not Found, detected Exchange 2003 service";
					}
				}
				catch(Exception e)
				{
					testLog[ServerType.DATABASE_DOMINO].description = "Exception: " + e.ToString();
				}
			}
			finally
			{
				status++;
			}
		}

		/*
		 * Tests: Oracle (tries each configured port until a connection succeeds or none do)
		 */
        private void checkOracle()
        {
            // Holds only the latest failure; errors from earlier ports are overwritten.
            string exceptionText = "";
            bool connected = false;
            // Tries the configured ports in order and stops at the first one that accepts a TCP
            // connection. Example: with ports A, B and C where only B accepts, A's error is
            // recorded, B sets connected, and break skips C.
            foreach (int port in MobileAdminSettings.Instance.OraclePorts)
            {
                try
                {
                    TcpClient client = new TcpClient();
                    client.Connect(server.Hostname, port);
                    client.Close();
                    connected = true;
                }
                catch (Exception connectException)
                {
                    exceptionText = "Exception: " + connectException.ToString();
                    continue;
                }

                // Reached only after a successful connect; a failed port continues to the next
                // one.
                break;
            }
            // With an empty port list nothing is tried, so the description is set to an empty
            // string, which still clears timedOut.
            if(!connected)
            {
                testLog[ServerType.DATABASE_ORACLE].description = exceptionText;
            }
            else
            {
                testLog[ServerType.DATABASE_ORACLE].found = true;
            }
            // Counted at the end of the method rather than in a finally block; connect errors
            // inside the loop are caught per port.
            status++;
        }
        
        /*
		 * Tests: VMware (Tries to get connection on a port 443 request, if not found then goes to 902)
		 */
        private void checkVMware() {
            // Reads the first line the host sends on port 443, or on 902 if anything on 443 fails,
            // and compares it with the configured VMwaredPrompt text. It stays null when neither
            // port produced a line.
            string textResult = null;
			try {
				TcpClient client = new TcpClient();
				client.Connect(server.Hostname, 443);
				// A 2 s limit for the first line. A silent host makes ReadLine throw, and a closed
				// stream returns null, which makes Trim throw; either case leads to the port 902
				// attempt.
				client.ReceiveTimeout = 2000;
				StreamReader stream = new StreamReader(client.GetStream());
				textResult = stream.ReadLine().Trim().ToLower();
				client.Close();
			} catch(Exception ex) {
				testLog[ServerType.VMWARE].description = "Exception port 443: "+ex.Message+"\nVMware server not found";
				try {
					TcpClient client = new TcpClient();
					client.Connect(server.Hostname, 902);
					client.ReceiveTimeout = 2000;
					StreamReader stream = new StreamReader(client.GetStream());
					textResult = stream.ReadLine().Trim().ToLower();
					client.Close();
				} catch(Exception e) {
					testLog[ServerType.VMWARE].description += "\nException port 902: "+e.Message+"\nVMware server not found";
				}
			}
			try {
				// Any line read replaces the exception text. The match is a case-insensitive
				// substring test against the trimmed setting; for example, prompt "abc" matches
				// the line "xyz abc 1.0".
				if(textResult != null) {
					testLog[ServerType.VMWARE].description = textResult;
					if(textResult.ToLower().IndexOf(MobileAdminSettings.Instance.VMwaredPrompt.Trim().ToLower() ) != -1) {
						testLog[ServerType.VMWARE].found = true;
						testLog[ServerType.VMWARE].description = textResult;
					} else {
						testLog[ServerType.VMWARE].description = "found "+textResult+"\r\nsupported VMware daemon is '"+MobileAdminSettings.Instance.VMwaredPrompt.Trim().ToLower()+"' no supported VMware daemon found";
					}
				}
			} catch(Exception ex) {
				testLog[ServerType.VMWARE].description = "Exception parsing port response: " + ex.Message + "\nVMware server not found";
			} finally {
				status++;
			}
		}

		/*
		 * Tests: Microsoft DHCP
		 */
		private void checkDHCP()
		{
			// Uses the DhcpObjects COM component to open and close a DHCP management connection to
			// the host's address; a successful connect marks DHCP found.
			try
			{
				DhcpObjects.Manager manager = new DhcpObjects.ManagerClass();
				
				// Resolves Hostname and uses the first address returned; an empty list throws into
				// the catch below.
				IPHostEntry hostEntry = Dns.GetHostByName(server.Hostname);

				IPAddress [] addrList = hostEntry.AddressList;
				IPAddress ip = addrList[0]; //uses the first ip address returned

				DhcpObjects.Server dshServer = manager.Servers.Connect(ip.ToString());
				dshServer.Disconnect();
				testLog[ServerType.DHCP].found = true;
			}
			catch(Exception e)
			{
				testLog[ServerType.DHCP].description = "Exception: " + e.ToString();
			}
			finally
			{
				status++;
			}
		}

		/*
		 * Checks  for Citrix server using WMI
		 */
		private void checkCitrix()
		{
			try
			{
				// Connecting to the root\Citrix namespace is the whole test: if the connection
				// succeeds the entry is found, and the returned scope goes unused.
				connectWMI(@"root\Citrix");  //connects to the Citrix WMI namespace
				testLog[ServerType.CITRIX_ICA].found = true;
			}
			catch(Exception e)
			{
				testLog[ServerType.CITRIX_ICA].description += " Exception: " + e.ToString();
			}
			finally
			{
				status++;
			}
		}

		/*
		 *  Helper method only to be called by checkWMI, checkCitrix
		 */
		private ManagementScope connectWMI(string provider)
		{
			// Connects to the given namespace on Hostname and returns the connected scope. A
			// remote host gets either explicit credentials or, with impersonate, the captured
			// token applied to the calling thread; a local host gets neither.
			ConnectionOptions co = new ConnectionOptions();
			if(!isLocal)
			{
				if(!impersonate)
				{
					co.Username = this.strLogin;
					co.Password = this.strPassword;
				}
				else
				{
					// Impersonates on the worker thread that called this method, so the WMI
					// connection runs as the identity captured in doCheck; the returned context is
					// not kept.
					System.Security.Principal.WindowsIdentity wi = new System.Security.Principal.WindowsIdentity(token);
                    wi.Impersonate();
				}
			}
			// The one-minute connection timeout is longer than TEST_TIMEOUT, so doCheck can stop
			// waiting before a slow connect gives up.
			co.Impersonation = ImpersonationLevel.Impersonate;
			co.Timeout = new TimeSpan(0,1,0);//one minute timeout for test


			ManagementScope ms = new ManagementScope(@"\\" + server.Hostname + @"\" + provider , co );
			try
			{
				ms.Connect();
			}
			catch(ManagementException me)
			{
				// When WMI rejects credentials because the host is this machine even though
				// isLocal was false (for example, Hostname given as one of its addresses), the
				// connection is retried once without credentials.
				if(me.Message.IndexOf("User credentials cannot be used for local connections") >= 0)
				{
					co = new ConnectionOptions();
					co.Impersonation = ImpersonationLevel.Impersonate;
					ms = new ManagementScope(@"\\" + server.Hostname + @"\" + provider , co );
					ms.Connect();
				}
				else
				{
					// Any other WMI error goes up to the catch of the probe that called this
					// method.
					throw me;
				}
			}

			return ms;
		}

	}

}
