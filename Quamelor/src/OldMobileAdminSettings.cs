/*
 * Keeps settings in an XML file named MobileAdmin.config. Each entry is an add element under
 * appSettings, and both its key and value attributes are DES-CBC encrypted with a fixed key and IV
 * and then base64 encoded. GetValue, SetValue and RemoveValue do all file access: they encrypt the
 * plain key to find the element, decrypt and parse the value, and keep a per-key cache. SetValue
 * and RemoveValue save the whole document on every call. The server list (XML under
 * "ServerList2"), the per-user server lists (backslash-joined), the comma-joined user list and the
 * per-user credential XML are all built on these three methods. A FileSystemWatcher reloads the
 * document when the file is written, and load and save retry on IOException. Locks are taken on
 * typeof(MobileAdminSettings), so they are shared with any code locking that same type.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;


namespace Quamelor {
	/// <summary>
	/// The upgrade methods at the end read every setting back through the same GetValue path and
	/// copy it into the registry-backed MobileAdminSettings and into ServerSettings.Instance.
	/// </summary>
	public class OldMobileAdminSettings {

		private const String SETVALUE_MUTEX = "Quamelor.MobileAdminSettings.SetValue";

        // The maximum number of times a file can be accessed in
        // the event of a sharing violation
		private const int	MAX_ACCESS_ATTEMPTS	=	20;

		/// <summary>
		/// Full path of the config file, built by SetWebConfigFilename; loading, saving and the
		/// watcher's existence check all use it.
		/// </summary>
		private string webConfigFilename;

        /// <summary>
        /// Base directory with any trailing backslash removed; UpgradeRegistrySettings writes it to
        /// the registry as "Path".
        /// </summary>
        public string HomeDir;

        private XmlNode rNode = null;
        /// <summary>
        /// Loaded document; null means "not loaded yet". Refresh sets it back to null so that
        /// LoadSettings reads the file again.
        /// </summary>
        private XmlDocument rDoc = null;
		/// <summary>
		/// Maps plain (unencrypted) key names to values. GetValue stores the parsed object here;
		/// SetValue stores the object it was given, unparsed. LoadSettings clears it on every call,
		/// so a reload drops all entries.
		/// </summary>
		private ListDictionary cache = new ListDictionary();

        // Watcher for config file
		private FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// Goes through rootDoc, so reaching it loads the file first if no document is held yet.
        /// </summary>
        XmlNode appSettingsNode {
            get {
                return (rootDoc.DocumentElement.SelectSingleNode("appSettings"));
            }
        }
        /// <summary>
        /// Makes up to 10 LoadSettings attempts and sleeps 100 ms after each one, including a
        /// successful one, so a load triggered here costs at least 100 ms. LoadSettings normally
        /// sets rDoc on its first run, so the loop usually ends after one pass. The empty fallback
        /// is kept only in memory until the next SaveDoc writes it.
        /// </summary>
        XmlDocument rootDoc {
            get {
                int 	i;

                for (i = 0 ; rDoc == null && i < 10 ; i++) {
                    LoadSettings();
                    Thread.Sleep(100);
                }

                // If all else fails, be persistent!
                if (rDoc == null) {
                    rDoc = new XmlDocument();
                    rDoc.LoadXml("<configuration><appSettings></appSettings></configuration>");
                }

                return rDoc;
            }
        }

        /// <summary>
        /// Puts the exception type, message and stack trace on separate lines of a single Error
        /// entry. A missing event source raises Win32Exception, which is swallowed so that logging
        /// never breaks the caller.
        /// </summary>
        protected void WriteEventLogException(Exception ex) {
		    string	strMessage  =  
                    String.Format("MobileAdminSettings: {0}\n{1}\n{2}", ex.GetType().FullName, 
                        ex.Message, ex.StackTrace);

            try {
			    EventLog.WriteEntry("Quamelor Mobile Admin", strMessage, EventLogEntryType.Error);
            } catch (Win32Exception) {
                /* Incase EventLog source is missing */
            }
        }

        /// <summary>
        /// Same event source and swallowing rule as WriteEventLogException, but logs a plain
        /// message.
        /// </summary>
        private void WriteEventLog(string message) {
            try {
                EventLog.WriteEntry("Quamelor Mobile Admin", message, EventLogEntryType.Error);
            } catch (Win32Exception) {
                /* Incase EventLog source is missing */
            }
        }

        /// <summary>
        /// Pushes ASCII base64 bytes through FromBase64Transform. Closing the CryptoStream flushes
        /// the final block, so the result must be read only after Close. For example, 12 input
        /// characters ending in one '=' yield 8 bytes.
        /// </summary>
        internal static byte[] GetBase64DecodedValue(byte[] encodedValue) {
            FromBase64Transform		fromBase64 = new FromBase64Transform();
            MemoryStream			msOut	   = new MemoryStream();
            CryptoStream			cs		   = new CryptoStream(msOut, fromBase64, CryptoStreamMode.Write);

            cs.Write(encodedValue, 0, encodedValue.Length);
            cs.Close();

            return msOut.ToArray();
        }

        /// <summary>
        /// Each 3 input bytes become 4 ASCII characters, with '=' padding on the last group. For
        /// example, 16 ciphertext bytes become 24 characters.
        /// </summary>
        internal static byte[] GetBase64EncodedValue(byte[] value) {
            ToBase64Transform		toBase64 = new ToBase64Transform();
            MemoryStream			msOut	   = new MemoryStream();
            CryptoStream			cs		   = new CryptoStream(msOut, toBase64, CryptoStreamMode.Write);

            cs.Write(value, 0, value.Length);
            cs.Close();

            return msOut.ToArray();
        }

        /// <summary>
        /// Takes the Encoding.Default bytes of the string, encrypts them with DES-CBC under the
        /// fixed key and IV, then base64-encodes the result. Because the key and IV never change,
        /// the same text always produces the same output. That is what lets GetValue, SetValue and
        /// RemoveValue find an element by encrypting the lookup key and matching attribute text.
        /// With PKCS7, an 8-byte input gains a full padding block: 16 ciphertext bytes, which
        /// become 24 characters.
        /// </summary>
        internal static string Encode(string value, PaddingMode paddingMode) {
            DESCryptoServiceProvider	desx	   = new DESCryptoServiceProvider();
            desx.Mode								= CipherMode.CBC;
            desx.Padding							= paddingMode;
            byte[]						bytesValue = Encoding.Default.GetBytes(value);

            MemoryStream				msOut  = new MemoryStream();
            CryptoStream				cs	   = new CryptoStream(msOut, desx.CreateEncryptor(key, iv), CryptoStreamMode.Write);

            cs.Write(bytesValue, 0, bytesValue.Length);
            cs.Close();

			byte[]	encodedBytes = GetBase64EncodedValue(msOut.ToArray());
			return Encoding.Default.GetString(encodedBytes);
        }

        /// <summary>
        /// Reverses Encode: base64-decode, decrypt, then read the bytes with Encoding.Default.
        /// PaddingMode must match the one used to encode. Zeros padding is not stripped, so
        /// trailing '\0' characters can remain in the result. Malformed base64 or bad PKCS7 padding
        /// throws, and GetValue does not catch either.
        /// </summary>
        internal static string Decode(string value, PaddingMode paddingMode) {
            DESCryptoServiceProvider	desx	   = new DESCryptoServiceProvider();
            desx.Mode								= CipherMode.CBC;
            desx.Padding							= paddingMode;

			byte[]	fromBase64Value = GetBase64DecodedValue(Encoding.Default.GetBytes(value));

            MemoryStream				msOut  = new MemoryStream();
            CryptoStream				cs	   = new CryptoStream(msOut, desx.CreateDecryptor(key, iv), CryptoStreamMode.Write);

            cs.Write(fromBase64Value, 0, fromBase64Value.Length);
            cs.Close();

			byte[]	resultBytes = msOut.ToArray();
			return Encoding.Default.GetString(resultBytes);
        }
        /// <summary>
        /// A null base directory makes SetWebConfigFilename use the parent of the application's
        /// base directory.
        /// </summary>
        public OldMobileAdminSettings() {
            SetWebConfigFilename(null);
        }

        public OldMobileAdminSettings(string homeDir) {
            SetWebConfigFilename(homeDir);
        }

        /// <summary>
        /// Strips one trailing backslash, e.g. "C:\\App\\" becomes HomeDir "C:\\App" and file
        /// "C:\\App\\MobileAdmin.config". The settings are loaded before the watcher is enabled.
        /// LoadSettings does nothing while a document is held, so calling this again keeps the
        /// loaded document until Refresh. Each call also adds one more Changed handler to the
        /// watcher.
        /// </summary>
        public void SetWebConfigFilename(string baseDir) {
            if (baseDir == null) {
                DirectoryInfo curDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                baseDir = curDir.Parent.FullName;
            }

            if (baseDir.EndsWith("\\")) {
                baseDir = baseDir.Substring(0, baseDir.Length - 1);
            }
            HomeDir = baseDir;
            webConfigFilename = Path.Combine(baseDir, "MobileAdmin.config");

            LoadSettings();

            watcher.Path = baseDir;
            watcher.Filter = "MobileAdmin.config";
            // Only writes: on Mono every read raises a LastAccess change, so each reload would start the next.
            watcher.NotifyFilter = 
                (NotifyFilters)(NotifyFilters.LastWrite);
            watcher.Changed += 
                new FileSystemEventHandler(ConfigFileChanged);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// SaveDoc sets this around its own write so that ConfigFileChanged skips reloading. If
        /// Save throws, it stays true until a later save succeeds.
        /// </summary>
        bool isSaving = false;
        /// <summary>
        /// Runs on a watcher thread. A reload replaces the document and clears the cache, so later
        /// reads see what another process wrote.
        /// </summary>
        private void ConfigFileChanged(object sender, FileSystemEventArgs e) {
            // A reload after the file was deleted would write it again: the installer deletes it under this lock.
            lock (typeof(MobileAdminSettings)) {
                if (!isSaving && File.Exists(webConfigFilename)) {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Decoded afresh on every access. Encode and Decode both depend on this value and iv
        /// staying fixed: changing either makes every stored key impossible to find and every
        /// stored value impossible to read.
        /// </summary>
        static byte[] key { get { return GetBase64DecodedValue(Encoding.ASCII.GetBytes("snyifDAXNus=")); } }

        static byte[] iv { get { return GetBase64DecodedValue(Encoding.ASCII.GetBytes("gbpe3VUiJd8=")); } }

        /// <summary>
        /// Clears the document under the shared lock so that LoadSettings really rereads the file;
        /// LoadSettings also empties the cache.
        /// </summary>
        public void Refresh() {
            lock (typeof(MobileAdminSettings)) {
                rDoc = null;
                LoadSettings();
            }
        }

        /// <summary>
        /// Has an effect only when rDoc is null; the cache, however, is cleared on every call.
        /// </summary>
        private void LoadSettings() {
            int 	i;
            if (rDoc == null) {
                lock (typeof(MobileAdminSettings)) {
                    // With no file present, an empty config is created and written at once.
                    // SaveDoc reaches rootDoc, which sees rDoc already set, so there is no
                    // recursion.
                    if (!File.Exists (webConfigFilename)) {
                        rDoc = new XmlDocument();

                        rDoc.LoadXml("<configuration><appSettings></appSettings></configuration>");

                        rNode = rDoc.DocumentElement.SelectSingleNode("appSettings");
                        SaveDoc();
                    } else try 
	                {
                        rDoc = new XmlDocument();

                        // Up to 20 attempts 100 ms apart, about 2 seconds in all, to open the file
                        // while another process may hold it. FileShare.Read still lets other
                        // readers in.
                        for (i = 0 ; i < MAX_ACCESS_ATTEMPTS; i++) {
                            FileStream	fstream	= null;
			                try {
				                fstream = new FileStream(
					                webConfigFilename, 
					                FileMode.Open, 
					                FileAccess.Read, 
					                FileShare.Read);
					                // Malformed XML raises XmlException, which is not an
					                // IOException. It skips the retry loop and goes to the outer
					                // catch.
					                rDoc.Load(new XmlTextReader(fstream));
					                rNode = rDoc.DocumentElement.SelectSingleNode("appSettings");
                                    // Forces the loop to end after a successful read.
                                    i = MAX_ACCESS_ATTEMPTS;
			                } catch (IOException) {
				                // Only sharing and IO errors are retried; every other error leaves
				                // through the outer handler.
				                Thread.Sleep(100);
			                } finally {
					                try {
						                fstream.Close();
					                } catch (Exception) {
					                }
			                }
                        }
	                } catch (Exception) {
                        // Any non-IO failure, such as unreadable XML, logs this message and then
                        // replaces the file's contents with an empty configuration. The entries
                        // the file held are overwritten on disk.
                        WriteEventLog("General Exception");
                        rDoc.LoadXml("<configuration><appSettings></appSettings></configuration>");
                        rNode = rDoc.DocumentElement.SelectSingleNode("appSettings");
                        SaveDoc();
	                }
                }
            }
            cache.Clear();
        }

        /// <summary>
        /// Keeps the first nServers entries in stored order and removes the rest by hostname. For
        /// example, with 4 servers and nServers 2, the 3rd and 4th are removed. serverList is a
        /// separate copy, so RemoveServer changing the stored XML does not shift the indices being
        /// walked.
        /// </summary>
        private void ConsolidateServerList(int nServers)
        {
            IList serverList = GetServerList();

            if (serverList.Count > nServers)
            {
                for (int i = nServers; i < serverList.Count; i++)
                {
                    RemoveServer(((ManagedServerInfo)serverList[i]).Hostname);
                }
            }
        }

        /// <summary>
        /// The decrypted text is read line by line as name=value pairs. Split has no limit, so a
        /// value is cut at any second '='. The result is true only when both a Servers line and an
        /// ExpiryDate line parsed. For example, "Servers=3" plus a valid date stores 3 licensed
        /// servers, trims the server list to 3, and returns true.
        /// </summary>
        public bool SetRegistrationInfo(string strRegInfo, string VERSION) {
            string strDecryptedRegInfo = Decode(strRegInfo, PaddingMode.Zeros);
            StringReader reader = new StringReader(strDecryptedRegInfo);

            bool		bServers = false;
            bool		bExpiry  = false;

            for (string s = reader.ReadLine() ; s != null ; s = reader.ReadLine()) {
                string[] nameValue = s.Split(new char[] {'='});

                if (nameValue[0].Equals("Servers")) {
                    try {
                        LicensedServers = Int32.Parse(nameValue[1]);
                        bServers = true;
                    } catch (Exception) {}
                    // This second parse is outside the try. A non-numeric Servers value is first
                    // ignored silently above and then throws FormatException out of the method
                    // here.
                    ConsolidateServerList(Int32.Parse(nameValue[1]));
                } else if (nameValue[0].Equals("ExpiryDate")) {
                    try {
                        ExpiryDate = DateTime.Parse(nameValue[1]);
                        bExpiry = true;
                    } catch (Exception) {}
                }
            }


            if (bServers) {
                if (bExpiry) {
                    // Runs before ServerVersion is overwritten, so it sees the version previously
                    // stored.
                    UpgradeConfigSchema();
                    ServerVersion = VERSION;
                }
            }

            if (bServers) {
                return (bExpiry);
            } else {
                return (false);
            }
        }

        public void UpgradeConfigSchema() {
            if (ServerVersion != null) {
                string[] splitter = ServerVersion.Split(new char[] {'.'});

                if (splitter [0] != "2" || splitter[1] != "6" || Int32.Parse(splitter[2]) >= 5) {
                    int	maxVersion = Int32.Parse(splitter[1]);
                }
            }
        }

        /// <summary>
        /// Reverses SetList by splitting on tabs. A stored empty string gives a list holding one
        /// empty string, not an empty list; a missing key gives null.
        /// </summary>
        public IList GetList(string key) {
            string 	data = (string) GetValue(key, typeof(string));

            if (data != null) {
                MobileAdminSettingsList returnList = new MobileAdminSettingsList();
                returnList.AddRange(data.Split(new char[] { '\t' }));
                return returnList;
            } else {
                return (null);
            }
        }

        /// <summary>
        /// Joins items with tabs, e.g. ["a","b"] becomes "a\tb". An empty list stores "", which
        /// SetValue keeps rather than removes.
        /// </summary>
        public void SetList(string key, IList list) {
            String val = "";
            for (int i = 0 ; i < list.Count ; i++) {
                val += list[i].ToString();
                if (i < list.Count - 1) {
                    val += "\t";
                }
            }
            SetValue(key, val);
        }

        /// <summary>
        /// Looks in the cache first. A miss looks the element up by encrypted key, decrypts the
        /// value, and converts it. A missing element returns null and is not cached, so every read
        /// of an absent key goes back to the document.
        /// </summary>
        public object GetValue(string key, Type type) {
            object value = cache[key];
            if (value == null) {
                lock (typeof(MobileAdminSettings)) {
                    string 	encEncodedKey = Encode(key, PaddingMode.PKCS7);
                    // The encrypted key is base64 text, which contains no apostrophe, so putting
                    // it straight into the XPath literal is enough.
                    XmlElement		eValue = (XmlElement) appSettingsNode.SelectSingleNode(
                        "add[@key='" + encEncodedKey + "']");
					string			value2 = null;
					if (eValue != null) {
                        value2 = eValue.GetAttribute("value");
					}

					if (value2 == null) {
						return (null);
					}

					string	decValue2 = Decode(value2, PaddingMode.PKCS7);

		            // A type with a public Parse(string) is converted through it; typeof(int) goes
		            // through Int32.Parse, for example. String has no such method, so
		            // typeof(string) returns the decrypted text as it is.
		            if (type.GetMethod("Parse", new Type[] { Type.GetType("System.String") }) == null) {
			            value = decValue2;
		            } else {
			            try {
                            value = type.InvokeMember("Parse", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { decValue2 });
			            } catch (Exception) {
				            // A Parse failure returns null and leaves the cache untouched. Callers
				            // unboxing to a value type then get a NullReferenceException.
				            return (null);
			            }
		            }

		            cache[key] = value;
                }
            }
		    return (value);
        }

        /// <summary>
        /// Saves the whole in-memory document, with up to 20 attempts 100 ms apart on IOException.
        /// The attempt index is tested against 19, so only the 20th failure is logged. If all
        /// attempts fail, the method returns normally and the change exists only in memory.
        /// </summary>
        private void SaveDoc() {
            int	i;

            for (i = 0 ; i < MAX_ACCESS_ATTEMPTS; i++) {
                FileStream	fstream	= null;
                try {
                    isSaving = true;
                    rootDoc.Save(webConfigFilename);
                    isSaving = false;
                    i = MAX_ACCESS_ATTEMPTS;
                } catch (UnauthorizedAccessException ex) {
                    WriteEventLog("The Mobile Admin configuration file '" + webConfigFilename + "' is read only.\nMobile Admin requires this file to be writable.");
                    i = MAX_ACCESS_ATTEMPTS;
                    // A read-only file is logged and the exception passed to the caller, so
                    // SetValue and RemoveValue can throw this.
                    throw (ex);
                } catch (IOException ex) {
                    if (i >= 19) {
                        WriteEventLogException(ex);
                    }
                    Thread.Sleep(100);
                } finally {
                    try {
                        fstream.Close();
                    } catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Null deletes the entry. Otherwise value.ToString() is encrypted and stored, so types are
        /// kept only as text. For example, SetValue("servers", 5) stores the encrypted "5" and
        /// caches the int 5. A DateTime is stored in the current culture's format and read back
        /// with DateTime.Parse.
        /// </summary>
        public void SetValue(string key, object value) {
            if (value == null) {
                RemoveValue(key);
            } else {
                string 		encodedValue;
                lock (typeof(MobileAdminSettings)) {
                        encodedValue = Encode(value.ToString(), PaddingMode.PKCS7);
                        string			encodedKey = Encode(key, PaddingMode.PKCS7);

                        XmlElement	eSetting = 
                                (XmlElement) appSettingsNode.SelectSingleNode(
                                 "add[@key='" + 
                                 encodedKey 
                                 + "']");
                        // New keys are appended under appSettings; existing ones keep their
                        // position and only their value changes.
                        if (eSetting == null) {
                            eSetting = 
                                rootDoc.CreateElement("add");
                                eSetting.SetAttribute("key", encodedKey);
                                eSetting.SetAttribute("value", encodedValue);
                                rootDoc.DocumentElement.SelectSingleNode("appSettings").AppendChild(eSetting);
                        } else {
                                eSetting.SetAttribute("value", encodedValue);
                        }
                        // The cache is updated before saving, so a failed or retried save still
                        // leaves readers seeing the new value.
                        cache[key] = value;
                        SaveDoc();
                }
            }
        }

        /// <summary>
        /// Saves even when no element matched, so every call writes the file.
        /// </summary>
        public void RemoveValue(string key) {
            string encodedKey;
            lock (typeof(MobileAdminSettings)) {
                encodedKey = Encode(key.ToString(), PaddingMode.PKCS7);
                XmlElement		eValue = (XmlElement) appSettingsNode.SelectSingleNode("add[@key='" + encodedKey + "']");
                if (eValue != null) {
                    appSettingsNode.RemoveChild(eValue);
                }
                SaveDoc();
            }
        }

        /// <summary>
        /// Returns, from the comma-joined "ServerUsers" list, the users whose server list contains
        /// server, comparing case-insensitively. A user with no stored list gets one built from the
        /// default servers and saved as a side effect of GetServersList. Returns null when no users
        /// are stored.
        /// </summary>
        public IList GetUsers(string server) {
            string 	existingUsers = (string) GetValue("ServerUsers", Type.GetType("System.String"));

            if (existingUsers != null) {
                ArrayList			users = new MobileAdminSettingsList();

                string[]	usersArr = existingUsers.Split(new char[] { ',' });

                foreach (string user in usersArr) {
                        IList		serversList = GetServersList(user);

                        foreach (string userServer in serversList) {
                                if (userServer.ToLower() == server.ToLower()) {
                                        users.Add(user);
                                        break;
                                }
                        }
                }
                return (users);
            } else {
                return (null);
            }
        }

        /// <summary>
        /// GetServerList builds new objects on each call, so setting Managed here changes only the
        /// returned list, not the stored XML.
        /// </summary>
        public IList GetAllServers(string user) {
            IList		serverList = GetServersList(user);
            IList		fullServerList = GetServerList();

            // Create a list of servers with the serverlist info!!!
            foreach (ManagedServerInfo msi in fullServerList) {
                msi.Managed = false;
                foreach (string server in serverList) {
                    if (msi.Hostname.ToLower() == server.ToLower()) {
                        msi.Managed = true;
                    }
                }
            }
            return (fullServerList);
        }

        /// <summary>
        /// The key uses the lower-cased user name. When nothing is stored, the list is built from
        /// servers flagged Default and saved, which also adds the user to ServerUsers. A stored
        /// empty string gives an empty list, so "no servers" stays distinct from "never set". For
        /// example, "a\\b" gives ["a","b"].
        /// </summary>
        public IList GetServersList(string user) {
            string 			serverList = (string) GetValue("ServerList-" + user.ToLower(), Type.GetType("System.String"));
            ArrayList 		returnList = new MobileAdminSettingsList();


            if (serverList == null) {
                IList		fullServerList = GetServerList();

                foreach (ManagedServerInfo si in fullServerList) {
                    if (si.Default) {
                        returnList.Add(si.Hostname);
                    }
                }

                SetServersList(returnList, user);
            } else if (serverList.Trim().Length > 0) {
                string[]		servers = serverList.Split(new char[] { '\\' });
                foreach (string s in servers) {
                    returnList.Add(s);
                }
            }

            return returnList;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, unlike the case-insensitive matching used elsewhere
        /// here.
        /// </summary>
        public bool contains(string[] arr, string val) {
            foreach (string v in arr) {
                if (v == val) {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Adds names not already present, comparing case-insensitively and keeping the first
        /// spelling. The check splits the growing string, so duplicates inside users are dropped
        /// too. For example, existing "Ann,bob" with ["BOB","cy","Cy"] gives "Ann,bob,cy". When
        /// nothing is stored yet, the names are joined without this check. The file is saved on
        /// every call.
        /// </summary>
        public void AddUsers(params string[] users) {
            string 			existingUsers = (string) GetValue("ServerUsers", Type.GetType("System.String"));
            bool 			bExists = false;

            if (existingUsers != null) {
                foreach (string user in users) {
                    bExists = false;
                    foreach (string u in existingUsers.Split(new char[] { ',' })) {
                        if (u.ToLower() == user.ToLower()) {
                            bExists = true;
                            break;
                        }
                    }
                    
                    if (!bExists) {
                        existingUsers = existingUsers + (existingUsers.Length == 0 ? "" : ",") + user;
                    }
                }
            } else {
                existingUsers = String.Join(",", users);
            }

            SetValue("ServerUsers", existingUsers);
        }

        /// <summary>
        /// Builds "ServerList2" from the legacy comma-separated "ServersList" key and leaves that
        /// key in place. Without it, the local computer is added as the sole default server. Each
        /// SetServerInfo call applies the licence limit separately: with 1 licensed server and
        /// "a,b" stored, only "a" is kept.
        /// </summary>
        private string CreateServerList() {
            string 			serverList = (string) GetValue("ServersList", typeof(string));

            // Now we have come from an older version that has the serverslist
            // Copy it and use it to populate the new xml server list
            if (serverList == null) {
                ManagedServerInfo		info = new ManagedServerInfo(SystemInformation.ComputerName);
                info.ServerType = 1;
                info.Default = true;
                SetServerInfo(info);
            } else {
                string[]		servers = serverList.Split(new char[] { ',' });

                // Create the new server entries
                foreach (string server in servers) {
                    ManagedServerInfo 		info = new ManagedServerInfo(server);
                    info.ServerType = 1;
                    if (server.ToLower() == SystemInformation.ComputerName.ToLower()) {
                        info.Default = true;
                    } else {
                        info.Default = false;
                    }
                    SetServerInfo(info);
                }
            }

            return (string) GetValue("ServerList2", typeof(string));
        }

        /// <summary>
        /// Returns true when the server was already in the user's list (case-insensitive) or has
        /// been added and saved. The server is appended with the caller's spelling.
        /// </summary>
        public bool AddServerUser(string user, string server) {
            ManagedServerInfo		info = GetServerInfo(server);
            if (info == null) {
                return (false);
            }
            IList				list = GetServersList(user);

            foreach (string item in list) {
                if (item.ToLower() == server.ToLower()) {
                    return (true);
                }
            }

            list.Add(server);
            SetServersList(list, user);
            return (true);
        }

        /// <summary>
        /// Removes only the first case-insensitive match and saves only when something was removed.
        /// </summary>
        public void RemoveServerUser(string user, string server) {
            IList	list = GetServersList(user);

            for (int i = 0 ; i < list.Count ; i++) {
                if (((string) list[i]).ToLower() == server.ToLower()) {
                    list.RemoveAt(i);
                    SetServersList(list, user);
                    return;
                }
            }
        }

        /// <summary>
        /// Each child of the servers root becomes one object, in stored order. A missing list is
        /// first created from legacy data by CreateServerList.
        /// </summary>
        public IList GetServerList() {
            IList returnList = new MobileAdminSettingsList();

            string		serverList	= (string) GetValue("ServerList2", typeof(string));

            // Create the serverlist
            if (serverList == null) {
                serverList = CreateServerList();
            }

            XmlDocument		doc = new XmlDocument();
            doc.LoadXml(serverList);

            foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
                ManagedServerInfo msi = new ManagedServerInfo(node);
                returnList.Add(msi);
            }

            return returnList;
        }

        /// <summary>
        /// When no hostname matches, FindServerNode returns null and that null is passed to the
        /// constructor as it is.
        /// </summary>
        public ManagedServerInfo GetServerInfo(string hostname) {
            string		serverList	= (string) GetValue("ServerList2", typeof(string));

            // Create the serverlist
            if (serverList == null) {
                serverList = CreateServerList();
            }

            XmlDocument		doc = new XmlDocument();
            doc.LoadXml(serverList);

            XmlNode			serverNode = FindServerNode(hostname, doc.DocumentElement);
            ManagedServerInfo 	serverInfo = new ManagedServerInfo(serverNode);

            return (serverInfo);
        }

        /// <summary>
        /// Returns the first child whose hostname attribute matches case-insensitively; children
        /// without the attribute are skipped.
        /// </summary>
        private XmlNode FindServerNode(string hostname, XmlElement documentElement) {
            foreach (XmlNode node in documentElement.ChildNodes) {
                if (node.Attributes["hostname"] != null &&
                    node.Attributes["hostname"].Value.ToLower() == hostname.ToLower()) {
                    return (node);
                }
            }

            return (null);
        }

        /// <summary>
        /// Works all or nothing. Existing hostnames are replaced in place, and new ones are
        /// appended only while the count is below LicensedServers. The first refusal stops the loop
        /// and nothing from the call is saved. For example, with 2 licensed and 2 stored, passing
        /// existing A and new C returns false and A is not updated either.
        /// </summary>
        public bool SetServerInfo(params ManagedServerInfo[] asi) {
            string		serverList	= (string) GetValue("ServerList2", typeof(string));
            XmlDocument		doc = new XmlDocument();
            if (serverList == null) {
                doc.LoadXml("<servers></servers>");
            } else {
                doc.LoadXml(serverList);
            }

            bool		bOk = true;

            foreach (ManagedServerInfo si in asi) {
                XmlNode 	newServerNode		= si.WriteXml(doc);
                XmlNode     existingServerNode  = FindServerNode(si.Hostname, doc.DocumentElement);

                if (existingServerNode == null) {
                    if (doc.DocumentElement.ChildNodes.Count < LicensedServers) {
                        doc.DocumentElement.AppendChild(newServerNode);
                    } else {
                        bOk = false;
                        break;
                    }
                } else {
                    doc.DocumentElement.ReplaceChild(newServerNode, existingServerNode);
                }
            }

            if (bOk) {
                SetValue("ServerList2", doc.InnerXml);
            }
            return (bOk);
        }


        /// <summary>
        /// Keeps one cred element per lower-cased server inside an XML string stored under "Cred:"
        /// plus the lower-cased user, replacing any element for the same server. Any legacy
        /// "Credentials:server:user" entry is deleted; its user part is not lower-cased. The whole
        /// XML, password included, is encrypted only as one SetValue value. Always returns true.
        /// </summary>
        public bool SetCredentials(string user, string server, string username, string password) {
            XmlDocument		doc = new XmlDocument();
            string			credentials = (string) GetValue("Cred:" + user.ToLower(), typeof(string));
            if (credentials != null) {
                doc.LoadXml(credentials);
            } else {
                doc.LoadXml("<creds></creds>");
            }

            // This removes the credentials from a previous version of
            // Mobile Admin
            string		reverseCredentials = (string) GetValue("Credentials:" + server.ToLower() + ":" + user, typeof(string));
            if (reverseCredentials != null) {
                RemoveValue("Credentials:" + server.ToLower() + ":" + user);
            }

            XmlElement	eCred	= doc.CreateElement("cred");
            XmlAttribute	credServer		= doc.CreateAttribute("server");
            credServer.Value				= server.ToLower();
            XmlAttribute	credUsername	= doc.CreateAttribute("user");
            credUsername.Value				= username;
            XmlAttribute	credPassword	= doc.CreateAttribute("pass");
            credPassword.Value				= password;

            eCred.Attributes.Append(credServer);
            eCred.Attributes.Append(credUsername);
            eCred.Attributes.Append(credPassword);

            XmlNode existingCred = doc.DocumentElement.SelectSingleNode("cred[@server='" + server.ToLower() + "']");
            if (existingCred != null) {
                doc.DocumentElement.ReplaceChild(eCred, existingCred);
            } else {
                doc.DocumentElement.AppendChild(eCred);
            }

            SetValue("Cred:" + user.ToLower(), doc.InnerXml);

            return (true);
        }

        /// <summary>
        /// Legacy values are "username:password" split at the first ':', so "bob:a:b" gives user
        /// "bob" and password "a:b". A legacy hit is moved into the XML format before returning:
        /// the old key is removed first, then SetCredentials writes the new form.
        /// </summary>
        public bool GetCredentials(string user, string server, out string username, out string password) {
            string		credentials = (string) GetValue("Credentials:" + server.ToLower() + ":" + user, typeof(string));

            if (credentials != null) {
                RemoveValue("Credentials:" + server.ToLower() + ":" + user);
                string[] splitter = credentials.Split(new char[] { ':' }, 2);

                username	= splitter[0];
                password	= splitter[1];
                SetCredentials(user, server, username, password);
                return (true);
            }
            
            
            
            // Without a legacy entry, the lookup uses the lower-cased user key and a cred element
            // for the lower-cased server.
            credentials = (string) GetValue("Cred:" + user.ToLower(), typeof(string));

            // We require credentials
            if (credentials != null) {
                XmlDocument		doc = new XmlDocument();
                doc.LoadXml(credentials);
                XmlNode		cred = doc.DocumentElement.SelectSingleNode("cred[@server='" + server.ToLower() + "']");

                if (cred != null) {
                    username = cred.Attributes["user"].Value;
                    password = cred.Attributes["pass"].Value;
                    return (true);
                }
            }

            username = null;
            password = null;
            return (false);
        }


        /// <summary>
        /// Saves only when a matching cred element was found and removed.
        /// </summary>
        public void RemoveCredentials(string user, String server) {
            string credentials = (string) GetValue("Cred:" + user.ToLower(), typeof(string));

            // We require credentials
            if (credentials != null) {
                XmlDocument 	doc = new XmlDocument();
                doc.LoadXml(credentials);
                XmlNode 		cred = doc.DocumentElement.SelectSingleNode("cred[@server='" + server.ToLower() + "']");
                if (cred != null) {
                    doc.DocumentElement.RemoveChild(cred);
                    SetValue("Cred:" + user.ToLower(), doc.InnerXml);
                }
            }
        }

        /// <summary>
        /// Makes the given names exactly the users with server in their list. They are all added to
        /// ServerUsers; then each known user gains the server if named (case-insensitive) or loses
        /// it otherwise. For example, with S held by Ann and Bob, ["bob","Cy"] removes S from Ann
        /// and gives it to Bob and Cy. Always returns true.
        /// </summary>
        public bool SetServerUsers(string server, string[] users) {
            ManagedServerInfo	info = GetServerInfo(server);
            if (info != null) {
                AddUsers(users);
                IList allUsers = GetUsers();
                bool	bFound	= false;
                foreach (string user in allUsers) {
                    bFound = false;
                    foreach (string u in users) {
                        if (u.ToLower() == user.ToLower()) {
                            bFound = true;
                            AddServerUser(user, server);
                        }
                    }
                    if (!bFound) {
                        RemoveServerUser(user, server);
                    }
                }
            }


            return (true);
        }

        /// <summary>
        /// Rebuilds the user list without user (case-insensitive); "Ann,Bob" minus "ann" gives
        /// "Bob". Removing the last user leaves newUsers null, so SetValue deletes the key instead
        /// of storing "". The user's server list and credentials are then removed.
        /// </summary>
        public void RemoveUser(string user) {
            string 			existingUsers = (string) GetValue("ServerUsers", Type.GetType("System.String"));

            string				newUsers = null;
            if (existingUsers != null) {
                // Remove the Login User
                foreach (string u in existingUsers.Split(new char[] { ',' })) {
                    if (!user.ToLower().Equals(u.ToLower())) {
                        if (newUsers == null) {
                            newUsers = u;
                        } else {
                            newUsers = newUsers + "," + u;
                        }
                    }
                }
            }
            SetValue("ServerUsers", newUsers);
            RemoveValue("ServerList-" + user.ToLower());
            RemoveValue("Cred:" + user.ToLower());
        }

        /// <summary>
        /// Does nothing when the hostname is not found. Otherwise the server is removed from the
        /// stored list first, then from every user's server list and credentials. Users without a
        /// list get a default one created along the way.
        /// </summary>
        public void RemoveServer(string server) {
            string 		serverList	= (string) GetValue("ServerList2", typeof(string));

            XmlDocument		doc = new XmlDocument();
            if (serverList == null) {
                doc.LoadXml("<servers></servers>");
            } else {
                doc.LoadXml(serverList);
            }

            XmlNode			existingServer = FindServerNode(server, doc.DocumentElement);

            if (existingServer != null) {
                doc.DocumentElement.RemoveChild(existingServer);
                SetValue("ServerList2", doc.InnerXml);
                string 			existingUsers = (string) GetValue("ServerUsers", Type.GetType("System.String"));
                if (existingUsers != null) {
                    foreach (string u in existingUsers.Split(new char[] { ',' })) {
                        RemoveServerUser(u, server);
                        RemoveCredentials(u, server);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list when nothing is stored, unlike GetUsers(server), which returns
        /// null.
        /// </summary>
        public IList GetUsers() {
            MobileAdminSettingsList	users = new MobileAdminSettingsList();

            string 					existingUsers = (string) GetValue("ServerUsers", Type.GetType("System.String"));

            if (existingUsers != null) {
                users.AddRange(existingUsers.Split(new char[] { ',' }));
            }

            return users;
        }

        /// <summary>
        /// Joins with single backslashes, so ["a","b"] becomes "a\\b". An empty list stores ""
        /// rather than removing the key, which stops GetServersList from refilling it with
        /// defaults. The user is also added to ServerUsers.
        /// </summary>
        public void SetServersList(IList list, string user) {
            string	serverList = "";

            foreach (string s in list) {
                serverList = serverList + s + "\\";
            }

            SetValue("ServerList-" + user.ToLower(), (serverList.Length > 0 ?
                        serverList.Substring(0, serverList.Length - 1) : ""));
            AddUsers(user);
        }

        public string Serial {
            get {
                return ((string) GetValue("serial", typeof(string)));
            }
            set {
                SetValue("serial", value);
            }
        }
        public string Website {
            get {
                return ((string) GetValue("website", typeof(string)));
            }
            set {
                SetValue("website", value);
            }
        }
        public string Port {
            get {
                return ((string) GetValue("port", typeof(string)));
            }
            set {
                SetValue("port", value);
            }
        }

        /// <summary>
        /// Both an absent value and an unparseable one come back from GetValue as null; unboxing
        /// that throws, which turns into DateTime.MinValue.
        /// </summary>
        public DateTime ExpiryDate {
            get {
                try {
                    return ((DateTime) GetValue("expiryDate", Type.GetType("System.DateTime")));
                } catch (Exception) {
                    return (DateTime.MinValue);
                }
            }
            set {
                SetValue("expiryDate", value);
            }
        }
        /// <summary>
        /// An absent or unparseable value makes the unboxing throw, which gives 1. Stored values
        /// below 1, such as "0", are also raised to 1.
        /// </summary>
        public int LicensedServers {
            get {
                int	users = 0;
                try {
                    users = (int) GetValue("servers", typeof(int));
                } catch (Exception) {
                    users = 1;
                }
                return ((users >= 1) ? users : 1);
            }
            set {
                SetValue("servers", value);
            }
        }
        public string ServerVersion {
            get {
                return ((string) GetValue("version", typeof(string)));
            }
            set {
                SetValue("version", value);
            }
        }


        /// <summary>
        /// Absent means true. The setter passes a bool, stored as "True" or "False", which
        /// Boolean.Parse reads back; any other stored text throws FormatException.
        /// </summary>
        public bool SendErrors {
            get {
                string		sendErrors = (string) GetValue("SendErrors", typeof(string));
                return (sendErrors == null || Boolean.Parse(sendErrors));
            }
            set {
                SetValue("SendErrors", value);
            }
        }
        public string ProxyURI {
            get {
                return ((string) GetValue("ProxyURI", typeof(string)));
            }
            set {
                SetValue("ProxyURI", value);
            }
        }
        public string ProxyUsername {
            get {
                return ((string) GetValue("ProxyUsername", typeof(string)));
            }
            set {
                SetValue("ProxyUsername", value);
            }
        }
        public string ProxyPassword {
            get {
                return ((string) GetValue("ProxyPassword", typeof(string)));
            }
            set {
                SetValue("ProxyPassword", value);
            }
        }

        /// <summary>
        /// Absent means true, as for SendErrors.
        /// </summary>
        public bool AllowAllUsers {
            get {
                string		allowAllUsers = (string) GetValue("AllowAllUsers", typeof(string));
                return (allowAllUsers == null || Boolean.Parse(allowAllUsers));
            }
            set {
                SetValue("AllowAllUsers", value.ToString());
            }
        }

        public string SMTPServer {
            get {
                return ((string) GetValue("smtp", typeof(string)));
            }
            set {
                SetValue("smtp", value);
            }
        }

        /// <summary>
        /// Absent means false, unlike SendErrors and AllowAllUsers.
        /// </summary>
        public bool SecurID {
            get {
                string		securID = (string) GetValue("SecurID", typeof(string));
                return (securID != null && Boolean.Parse(securID));
            }
            set {
                SetValue("SecurID", value.ToString());
            }
        }

        /// <summary>
        /// Every getter used here reads through GetValue, so a missing file is created and legacy
        /// server data may be migrated before the values reach the registry. ProxyPassword goes
        /// through the encrypted registry setter; the other values go through the plain one.
        /// </summary>
        public void UpgradeRegistrySettings() {
            MobileAdminSettings		ms = new MobileAdminSettings();

            // Upgrade the registry settings
            ms.SetRegValue("Path", HomeDir, false);
            ms.SetRegValue("Smtp", SMTPServer, false);
            ms.SetRegValueEncrypted("ProxyPassword", ProxyPassword, false);
            ms.SetRegValue("ProxyUsername", ProxyUsername, false);
            ms.SetRegValue("ProxyURI", ProxyURI, false);
            ms.SetRegValue("SendErrors", SendErrors, false);
            ms.SetRegValue("Port", this.Port, false);
            ms.SetRegValue("Website", this.Website, false);
            ms.SetRegValue("Serial", this.Serial, false);

            ms.SetRegistrationInfo(ExpiryDate, LicensedServers, ServerVersion);
        }

        /// <summary>
        /// Copies servers first, then users, then each user's server list and credentials into
        /// ServerSettings.Instance. GetServersList and GetCredentials can write defaults or migrate
        /// legacy credentials in this file while this runs.
        /// </summary>
        public void UpgradeServerSettings() {
            IList		serverList = GetServerList();
            foreach (ManagedServerInfo msi in serverList) {
                ServerSettings.Instance.SetServerInfo(msi);
            }

            IList		users = GetUsers();
            foreach (string user in users) {
                ServerSettings.Instance.AddUsers(user);
            }

            foreach (string user in users) {
                IList		servers = GetServersList(user);
                ServerSettings.Instance.SetServersList(servers, user);
                foreach (string server in servers) {
                    string		username = null;
                    string		password = null;
                    if (GetCredentials(user, server, out username, out password)) {
                        ManagedUserInfo		ui = ServerSettings.Instance.GetUserInfo(user);
                        ui.SetCredentials(server, username, password);
                        ui.Save();
                    }
                }
            }
        }


    }
}
