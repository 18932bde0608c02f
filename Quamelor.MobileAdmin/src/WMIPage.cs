namespace Quamelor.MobileAdmin
{
    using System;
    using System.Management;
    using System.Text;
	using System.Runtime.InteropServices;
    using System.IO;
	using System.Collections;
	using System.Globalization;
	using Microsoft.Win32;
	using System.Diagnostics;

	/// <summary>
	/// WMIPage is the parent class of of pages derived from the WMI SDK.  It 
	/// contains some methods for wrapping the WMI object w/ some functions in
	/// WMIService
	/// </summary>
	public class WMIPage : BasePage
	{
		// Run As Return Values
		public const int CONNECT_NOERROR = 0;
		public const int CONNECT_ERROR_LOGON_FAILURE = 1326;
		[DllImport("Rpcrt4.dll")]
		static extern int RpcMgmtEnableIdleCleanup();
		// This contains the string to be appended to the machine name to the WMI application.  If this
		// is "root/default" then the connection will be to the machine named ServerName's default
		// applicaton's route.
		//
		private string _wmiApp = null;
		protected string wmiApp
		{
			get
			{
				return _wmiApp;
			}
			set
			{
				_wmiApp = value;
				// if we are changing the application we need to reset the scope
				scope = null;
			}
		}

		protected int cmd_timeout = MobileAdminSettings.Instance.CommandTimeOut*1000;

		// The scope node for the WMI objects.  This is necessary for any kind of connection.
		protected ManagementScope scope = null;

		protected bool serviceHandleStatus = false;
		protected ManagementStatus serviceHandleStatusCode = ManagementStatus.AccessDenied;

		public WMIPage() : base()
		{	
			// RpcMgmtEnableIdleCleanup makes it so RPC can
			// cleanup idle connections quicker 
			try
			{
				RpcMgmtEnableIdleCleanup();
			}
			catch(Exception)
			{}
		}

		public WMIPage(WMIPage basePage) : base((BasePage)basePage)
		{
			this.scope = basePage.scope;
		}

		/// <summary>
		/// This functions returns the management scope for querying 
		/// for the Win32 Provider for WMI services.  If the scope
		/// has already been set it is returned.  Otherwise a new
		/// one is created and returned.
		/// </summary>
		/// <returns>Management Scope</returns>
		protected ManagementScope GetServerScope()
		{
            if (this.scope == null)
            {
				string scopeString;
				if (this.ServerName != null)
					scopeString = "\\\\" + this.ServerName + "\\root";
				else
					scopeString = "\\root";

				if (this.wmiApp != null)
					scopeString += "\\" + this.wmiApp;
				else
					scopeString += "\\cimv2";
				
				
				try
				{
					ConnectionOptions connOptions = new ConnectionOptions();
					//Set 1 minute timeout and remote connection credentials
					connOptions.Timeout = new System.TimeSpan(0,1,0);

					if (!this.IsLocalServer)
					{
						connOptions.Username = this.ConnectAsUsername; 
						connOptions.Password = this.ConnectAsPassword;
					}
					else // localhost
					{
						// Delegate doesnt work on localhost
						connOptions.Impersonation = ImpersonationLevel.Impersonate;
					}
				
					this.scope = new ManagementScope(scopeString, connOptions);

					
					// trap the "User credentials cannot be used for local connections" error.
					// This error gets thrown when we are connecting to the default WMI application
					// on a local server even though the user credentials are the same as the currently 
					// logged in user credentials.
					// Retry the connection using the Impersonate option without credentials.
					try
					{
						this.scope.Connect();
					}
					catch(ManagementException ex)
					{
						if (ex.Message.IndexOf("User credentials cannot be used for local connections") >= 0)
						{
							connOptions = new ConnectionOptions();
							//Set 1 minute timeout
							connOptions.Timeout = new System.TimeSpan(0,1,0);
							connOptions.Impersonation = ImpersonationLevel.Impersonate;

							this.scope = new ManagementScope(scopeString, connOptions);
							this.scope.Connect();
						}
						else
							throw ex;
					}
				}
				catch(ManagementException ex)
				{
					LogAudit(ex.ToString(), MobileAdminSettings.LogLevelEnum.Error);
					if (this.serviceHandleStatus && this.serviceHandleStatusCode==ex.ErrorCode)
						throw ex;
					else
						WriteError(String.Format(this.GetLocalString("Service Permission Denied"),ex.Message.Trim()));
						throw new WMIPageException();
				}
				catch(System.UnauthorizedAccessException ex)
				{
					Response.StatusCode = 400;
					MobileAdminDocument doc = (MobileAdminDocument)GetServerLogin(ex.Message);
				    doc.WriteResponse(Response);
					throw new WMIPageException();
				}
				catch(COMException ex)
				{
					switch((uint)ex.ErrorCode)
					{
						case (0x8001011B) :
							Response.StatusCode = 400;
							MobileAdminDocument doc = (MobileAdminDocument)GetServerLogin(ex.Message);
						    doc.WriteResponse(Response);
							break;
						case (0x80040154) :
							WriteError(String.Format(GetLocalString("Windows NT Error"),ServerName));
							break;
						case (0x800706BA) :
							WriteError(String.Format(GetLocalString("Cannot Connect To Host"), ServerName));
							break;
						case (0x8007045B) :
							WriteError(String.Format(GetLocalString("Computer Shutting Down"),ServerName));
							break;
						case(0x80070005):
							WriteError(String.Format(GetLocalString("User Access Denied"), ServerName, ConnectAsUsername));
							break;
						case(0x8001011C):
							WriteError(GetLocalString("DCOMDisabledError"));
							break;
						default :
							if ((ex.ErrorCode&(uint)0xFFFF0000) == 0x80070000)
							{
								WriteError(String.Format(GetLocalString("Unknown Network Error"), ex.ErrorCode, ex.Message));
								WriteEventLogException(ex);
							}
							else
								if ((ex.ErrorCode&(uint)0xFFFF0000) == 0x80040000)
							{
 								WriteError(String.Format(GetLocalString("Unknown WMI Error"), ex.ErrorCode, ex.Message));
								WriteEventLogException(ex);
							}
							else
							{
								WriteError(String.Format(GetLocalString("Unknown Error"), ServerName));
								WriteEventLogException(ex);
							}
							break;
					}
					throw new WMIPageException();
				}
            }

            return scope;
		}

		/// <summary>
		/// Converts a WMI DMTF formated date-time string into a DateTime object.  
		/// A standard WMI time-stamped value is strucutured as 
		///   &lt;yyyymmddHHMMSS.mmmmmmsUUU&gt;.
		/// Where s is a '+' or a '-' depending on the timezone of the time.  And UUU is the offset from GMT.  
		/// </summary>
		/// <param name="wmiDateTime">
		///		String containing the wmi formated date-time
		/// </param>
		/// <returns>
		///		A DateTime object which represents the passed in wmiDateTime GMT time
		/// </returns>
		protected static DateTime WMIDateStringToDateTime(string wmiDateTime)
		{
			int year = int.Parse(wmiDateTime.Substring(0,4));
			int month = int.Parse(wmiDateTime.Substring(4,2));
			int day = int.Parse(wmiDateTime.Substring(6,2));
			int hour = int.Parse(wmiDateTime.Substring(8,2));
			int minute = int.Parse(wmiDateTime.Substring(10,2));
			int second = int.Parse(wmiDateTime.Substring(12,2));

			DateTime dt = new DateTime(year, month, day, hour, minute, second);

			return dt;
		}

		/// <summary>
		/// returns the bias in +-minutes from the current time
		/// if ignoreDaylightSavingsTime==true then it returns the bias as if daylight savings is 
		/// not being observed.  ie Currently Adelaide will return 570 for summer and 630 in the winter
		/// even though it is the same time of year.
		/// 
		/// if ignoreDaylightSavingsTime==false then the DaylightBias isnt taken into account unless
		/// the server is currently demonstrating DaylightSavingsTime
		/// </summary>
		/// <param name="ignoreDaylightSavingsTime"></param>
		/// <returns></returns>
		private int GetTimezoneBias(bool ignoreDaylightSavingsTime)
		{
			ManagementObject win32TimeZone = GetManagementObject("Win32_TimeZone");

			if (ignoreDaylightSavingsTime)
				return (int)win32TimeZone["Bias"];

			// otherwise we will be trying to put ourself in the servers (daylight) savings time
			DateTime dt = DateTime.Now;
			TimeZone tz = TimeZone.CurrentTimeZone;
	
			if (tz.IsDaylightSavingTime(dt))
				return (int)win32TimeZone["Bias"] - (int)win32TimeZone["DaylightBias"];
			else
				return (int)win32TimeZone["Bias"];
		}

		/// <summary>
		/// WMIDateStringToDateTimeAdjusted is a wrapper for a static version of the same function.
		/// This just calls the static WMIDateStringToDateTimeAdjusted with the timezone bias of
		/// the server passed in as a parameter.
		/// </summary>
		/// <param name="wmiDateTime">The DMTF string in YYYYMMDDHHMMSS.UUUUUUSOOO format</param>
		/// <returns>A DateTime object which is the passed in WMI value w/ the current timezone offset added.</returns>
		protected DateTime WMIDateStringToDateTimeAdjusted(string wmiDateTime)
		{
			return WMIDateStringToDateTimeAdjusted(wmiDateTime, GetTimezoneBias(false));
		}

		protected DateTime WMIDateStringToDateTimeAdjusted(string wmiDateTime, bool ignoreDaylightSavingsTime)
		{
			return WMIDateStringToDateTimeAdjusted(wmiDateTime, GetTimezoneBias(ignoreDaylightSavingsTime));
		}

		/// <summary>
		/// Adjusts a WMI date-time by the difference between the given bias (in minutes)
		/// and the offset stored in the WMI date-time string.
	   /// </summary>
		/// <param name="wmiDateTime">The DMTF string in YYYYMMDDHHMMSS.UUUUUUSOOO format</param>
		/// <param name="currentBias">The current WMI offset for the target timezone.</param>
		/// <returns>A DateTime object which is the passed in WMI value w/ the currentBias timezone offset added.</returns>
		protected static DateTime WMIDateStringToDateTimeAdjusted(string wmiDateTime, int currentBias)
		{
			DateTime dt = WMIDateStringToDateTime(wmiDateTime);

			int wmiBias = currentBias - int.Parse(wmiDateTime.Substring(21,4));
			DateTime adjustedDT = dt.AddMinutes(wmiBias);

			return adjustedDT;
		}

		/// <summary>
		/// Takes a number as a ulong and formats it for KB filesize
		/// </summary>
		/// <param name="size">ulong - size in Bytes</param>
		/// <returns> string - size in KBytes</returns>
		protected string formatKBytes(ulong size)
		{
			NumberFormatInfo numberFormat = this.CurrentCulture.NumberFormat;
			string sizeString = (size/1024).ToString("N0", numberFormat);
			return String.Format(this.GetLocalString("KB Format"), sizeString);
		}

		/// <summary>
		/// Takes a number as a ulong, divides it by 1024 and formats it with the MB format
		/// </summary>
		/// <param name="size">ulong - size</param>
		/// <returns> string - formatted size</returns>
		protected string formatMBytes(ulong size)
		{
			NumberFormatInfo numberFormat = this.CurrentCulture.NumberFormat;
			string sizeString = (size/1024).ToString("N0", numberFormat);
			return String.Format(this.GetLocalString("MB Format"), sizeString);
		}

		/// <summary>
		///This function writes out an error message
		/// </summary>
		/// <param name="errorMessage">The error message.</param>
		private void WriteError(string errorMessage)
		{
			StatusCode = 400;
			XmlPopup symantecPage = new XmlPopup(errorMessage);
	        symantecPage.WriteResponse(Response);	
		}

		/// <summary>
		/// GetManagementObjectSet is a wrapper to the WMI functionality
		/// It creates and executes the a ManagementObjectSearcher to 
		/// fetch the given result set from the server executing the
		/// desired query.
		/// </summary>
		/// <param name="strQuery">String containing the query for a subset of Win32_Provider.</param>
		/// <returns>A ManagementObjectCollection representing the result set.</returns>
        protected ManagementObjectCollection GetManagementObjectSet(string strQuery)
		{
            ManagementScope wmiScope = this.GetServerScope();

            if(wmiScope != null)
            {
                ObjectQuery query = new SelectQuery(strQuery);
                ManagementObjectSearcher searchResult = new ManagementObjectSearcher(wmiScope, query);
				if(searchResult != null)
				{
					return searchResult.Get();
				}
                return null;
            }

			return null;
		}

		/// <summary>
		/// GetManagementObject is a wrapper to the WMI functionality which takes
		/// a query and returns the first object found.
		/// </summary>
		/// <param name="strPath">string containing the query.</param>
		/// <returns>A ManagementObject provided by the query.</returns>
		public ManagementObject GetManagementObject(string strPath)
		{
			ManagementObjectCollection searchResult = this.GetManagementObjectSet(strPath);
			if(searchResult != null)
			{
				// get the first instance
				ManagementObjectCollection.ManagementObjectEnumerator enumerator = searchResult.GetEnumerator();
                try
                {
                    if (enumerator != null && enumerator.MoveNext())
			            return (ManagementObject)enumerator.Current;
                }
                catch(System.NullReferenceException)
                {}
			}

			return null;
		}
		
		/// <summary>
		/// SortedManagementObjectSet is a wrapper to the WMI functionality
		/// It creates and executes the a ManagementObjectSearcher to 
		/// fetch the given result set from the server and then sort it. The
		/// result (an ArrayList) is returned
		/// </summary>
		/// <param name="strQuery"></param>
		/// <param name="sortProperty"></param>
		/// <returns></returns>
		protected ArrayList GetSortedManagementObjectSet(string strQuery, string sortProperty)
		{
			ManagementObjectCollection searchResult = this.GetManagementObjectSet(strQuery);
			
			if(searchResult != null)
			{
				ArrayList arrayInstance = new ArrayList();
				
				foreach (ManagementObject instance in searchResult)
					arrayInstance.Add(instance);

				//Sort them and return them
				arrayInstance.Sort(new ManagementObjectComparer(sortProperty));
				return arrayInstance;
			}

			return null;
		}

		/// <summary>
		/// runs a command and returns the result.  If the command fails to run
		/// it returns the error message.
		/// </summary>
		/// <param name="strCommand"></param>
		/// <returns></returns>
		protected string runProgram(string strCommand)
		{
			return runProgram(strCommand, this.GetHomeFolder());
		}

		/// <summary>
		/// Returns a the the sharename and admin share
		/// </summary>
		/// <returns></returns>
		protected string[] GetAdminShare()
		{
			//find our admin share
			string remoteFolder = null;
			string shareName = null;
			ManagementObjectCollection shareCol = this.GetManagementObjectSet("select * from Win32_Share");
			if (shareCol != null)
			{
				bool defaultShareFound = false;
				// loop through all of the shares on the machine (if any)
				foreach(ManagementObject share in shareCol)
				{
					// find the one with the name of the admin share
					if (share != null && 
						share["Path"] != null && 
						share["Name"].ToString().ToLower()==MobileAdminSettings.Instance.AdminShareName)
					{
						remoteFolder = share["Path"].ToString();
						shareName = share["Name"].ToString();
						break;
					}
					else
						// we didnt find the configured admin share so we will use retrieve the default c$ share
						if (!defaultShareFound
							&& share != null
							&& share["Type"] != null
							&& (uint)share["Type"] == 0x80000000 // disk drive admin share
							&& share["Path"] != null
							&& share["Name"] != null)
					{
						remoteFolder = share["Path"].ToString();
						shareName = share["Name"].ToString();
						defaultShareFound = true;
						// don't break because we should try to find the configured admin Share first
					}
				}
			}
			if (remoteFolder != null)
			{
				//get the drive name
				string driveName = remoteFolder.Substring(0, remoteFolder.IndexOf(":")+1);

				//get the free space used for this file system
				ManagementObject logicalDisk = this.GetManagementObject("select * from Win32_LogicalDisk where DeviceID='" + driveName + "'");
				if (logicalDisk != null && logicalDisk["FreeSpace"] != null)
					return new string[2] {shareName, remoteFolder};
			}
			return null;
		}

		/// <summary>
		/// Gets the first fixed drive. this can be used for a home folder.
		/// </summary>
		/// <returns></returns>
		protected string GetHomeFolder()
		{
			ManagementObjectCollection logicalDiskSet = this.GetManagementObjectSet("select * from Win32_LogicalDisk");

			// get the drive c or the first fixed drive it doesnt matter
			// any where ye can write to is good enough
			foreach(ManagementObject logicalDisk in logicalDiskSet)
			{
				if (logicalDisk["DriveType"].ToString() == "3")// a fixed drive
				{
					// get the drive name
                    string driveName = logicalDisk["DeviceID"] + "/";
					return driveName;
				}
			}
			return null;
		}

		/// <summary>
		/// uses the settings file to return the local folder.  If the settings file
		/// is not specified the script returns the home folder (ie c:/)
		/// </summary>
		/// <returns></returns>
		private string GetLocalTempFolder()
		{
			// if no value se DEFAULT
			if (MobileAdminSettings.Instance.AdminFolder == null)
				return GetHomeFolder();

			string localFolder = MobileAdminSettings.Instance.AdminFolder;
			// because java passes in \\ charaters we need to mess with it
			if (!localFolder.EndsWith("\\"))
				localFolder += "\\";

			// raw string
			return localFolder;
		}

		/// <summary>
		/// executes a command on the machine and returns the result.  This is different
		/// than the WMI Create method execute in that it will return as much info waiting
		/// for the other art to finish and reporting the stdout for a given command
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <returns></returns>
		protected string runProgram(string strCommand, string strFolder)
		{
			return runProgram(strCommand, strFolder, true);
		}

		/// <summary>
		/// runProgram - executes a command on a machine and returns the contents or error of
		/// the command.  It does this by creating a temp file on the admin share and executing
		/// a command capturing the output in the temp file.  If a problem occurs reading the
		/// file the problem is noted and returned.
		/// </summary>
		/// <param name="strCommand">The command to execute.</param>
		/// <param name="strFolder">The directory to execute the command in.</param>
		/// <returns></returns>
		protected string runProgram(string strCommand, string strFolder, bool redirectStdErr)
		{
			string[] airtReturn = null;
			string localPath = null;
			string remotePath = null;
			if(!this.IsLocalServer)
			{
				// get a drive name for the files that we are going to use (temporary)
				airtReturn = GetAdminShare();
				//put the output of the script in this (shared) folder
				if (airtReturn==null)
					return "Unable to find an Admin Share on '" + this.ServerName + "'.";
					 
				localPath = (MobileAdminSettings.Instance.SharesFolder ?? "/") + "/" + this.ServerName + "/" + airtReturn[0] + "/";
				remotePath = airtReturn[1] + "\\";

			}
			else
			{
				// local file don't worry about it
				localPath = GetLocalTempFolder();
				remotePath = GetLocalTempFolder();
			}

			// use the current tick count to make the temp file different
			// each time
			string fileName = "temp" + System.Environment.TickCount + ".txt";
			localPath +=  fileName;
			remotePath += fileName;

			LogAudit(String.Format("Running program: '{0}'  Folder: '{1}'  LocalPath: '{2}'   RemotePath: '{3}'",strCommand, strFolder, remotePath, localPath), MobileAdminSettings.LogLevelEnum.Debug);
			try
			{	// execute the command redirecting the output of the command into our temp file we just created
                bool cmdTimedOut = runCommand("\"" + strCommand + "\" > " + remotePath + (redirectStdErr?" 2>&1":""), strFolder);//2>&1 Redirect stderr to stdout
				// if we got ourselves a shair connect to it
				if (!this.IsLocalServer)
					ConnectToShare("\\\\" + this.ServerName + "\\" + airtReturn[0]);
				// read the file different than GetFile so that we dont have to seperate away
				// new lines.
				string fileText = null;

				// try and read the file regardless of any errors...
				// for up to 30 seconds
                int cnt = 0;
                while (cnt < 30000 && fileText == null)
				{
					try
					{
						// read the file into a string
                        System.IO.StreamReader file = new System.IO.StreamReader(System.IO.File.OpenRead(localPath), System.Text.Encoding.GetEncoding(437));
						fileText = file.ReadToEnd();

						// close our StreamReader
						file.Close();
					}
					catch(Exception ex)
					{
						LogAudit(String.Format("runProgram exception reading {0}", localPath) + " " + ex.Message, MobileAdminSettings.LogLevelEnum.Debug);
						// couldn't read the file so just wait for a second then try again
						System.Threading.Thread.Sleep(1000);
						cnt = cnt + 1000;
					}
				}

				// ok we got the text in the file or it didnt appear after 30 seconds
				// so we are going to delete the file.
				cnt = 0;
				while (cnt < 10000)
				{
					try
					{
                        //can take a long time for some reason
						System.IO.File.Delete(localPath);
						// looks like everything worked so we wont get caught out by the retry loop
						cnt = 20000;
					}
					catch(Exception ex)
					{
						LogAudit(String.Format("runProgram exception deleting {0}", localPath) + " " + ex.Message, MobileAdminSettings.LogLevelEnum.Debug);
						// couldn't delete the file (in use?) so just wait for a second then try again
						System.Threading.Thread.Sleep(1000);
						cnt = cnt + 1000;
					}
				}
				// don't barf on a null string
				if (fileText == null)
					fileText = "";

				// get the stdout of the program we just ran, in the case of a timeout report the error on the end of str 
				string responseText = fileText.Trim().Replace("\r\n","\n") + (cmdTimedOut?"\n" + String.Format(GetLocalString("CommandTimeout"),""+(int)(cmd_timeout/1000)):"");

				// log the results for debugging
				LogAudit("Run Command:\n" + strCommand, MobileAdminSettings.LogLevelEnum.Warning);
				LogAudit("Command Output:\n" + responseText, MobileAdminSettings.LogLevelEnum.Warning);

                return responseText;
			}
			catch (Exception ex)
			{
				// log the results for debugging
				LogAudit("Run Command:\n" + strCommand, MobileAdminSettings.LogLevelEnum.Warning);
				LogAudit("Command exception:\n" + ex.ToString(), MobileAdminSettings.LogLevelEnum.Warning);
				return ex.Message;
			}
		}


		/// <summary>
		/// Removes double quotes so a value cannot end the quoted argument of a command line that it is
		/// placed in early. Null stays null.
		/// </summary>
		protected static string StripQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "");
		}


		/// <summary>
		/// Executes a local command and returns the stdout and stderr output
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <param name="strStandardInput">Text to pass to the command as input, may be n/a, in which case pass it a null value.</param>
		/// <param name="waitForExit">If you don't need to wait for the exit, call it with this param as 'false', this is helpful for calling programs that daemonize, such as in starting Server Manager</param>
		/// <returns></returns>
		protected string runLocalCommand(string strCommand, string strFolder, string strStandardInput, bool waitForExit, bool returnStdErr)
		{
			LogAudit("Running local command: " + strCommand, MobileAdminSettings.LogLevelEnum.Debug);
			Process myprocess = new Process();
			myprocess.StartInfo.CreateNoWindow = true;
			myprocess.StartInfo.WorkingDirectory = strFolder;
			myprocess.StartInfo.FileName="cmd.exe";
			// Mono on Unix splits Arguments as a POSIX shell does: there cmd.exe gets the command line as one word
			myprocess.StartInfo.Arguments = Path.DirectorySeparatorChar == '/' ? "/c '" + strCommand.Replace("'", "'\\''") + "'" : "/c " + strCommand;
			myprocess.StartInfo.UseShellExecute=false;
			myprocess.StartInfo.RedirectStandardOutput=true;
            myprocess.StartInfo.RedirectStandardError = true;
			if (strStandardInput != null)
				myprocess.StartInfo.RedirectStandardInput=true;
			myprocess.Start();
			if (strStandardInput != null)
				myprocess.StandardInput.WriteLine(strStandardInput);
		    string stdOut;
		    string stdErr;
		    if (waitForExit)
		    {
		        string errText = null;
		        System.Threading.Thread errReader = new System.Threading.Thread(delegate() { errText = myprocess.StandardError.ReadToEnd(); });
		        errReader.Start();
		        stdOut = myprocess.StandardOutput.ReadToEnd();
		        errReader.Join();
		        stdErr = errText;
		        myprocess.WaitForExit();
		        myprocess.Dispose();
		    }
		    else
		    {
		        stdOut = "command issued";
		        stdErr = "";
		    }
            LogAudit("Local command stdOut: " + stdOut, MobileAdminSettings.LogLevelEnum.Debug);
            LogAudit("Local command stdErr: " + stdErr, MobileAdminSettings.LogLevelEnum.Debug);
		    if (returnStdErr)
		        return stdOut + stdErr;
		    else
		        return stdOut;
		}

		/// <summary>
		/// Excecutes a command locally
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <returns></returns>
		protected string runLocalCommand(string strCommand, string strFolder)
		{
			return runLocalCommand(strCommand, strFolder, null, true, true);
		}

		/// <summary>
		/// Excecutes a command locally
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <param name="strStandardInput">Text to pass to the command as input, may be n/a, in which case pass it a null value.</param>
		/// <returns></returns>
		protected string runLocalCommand(string strCommand, string strFolder, string strStandardInput)
		{
			return runLocalCommand(strCommand, strFolder, strStandardInput, true, true);
		}

		/// <summary>
		/// Excecutes a command locally
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <param name="waitForExit"></param>
		/// <returns></returns>
		protected string runLocalCommand(string strCommand, string strFolder, bool waitForExit)
		{
			return runLocalCommand(strCommand, strFolder, null, waitForExit, true);
		}

		/// <summary>
		/// Excecutes a command locally
		/// </summary>
		/// <param name="strCommand"></param>
		/// <param name="strFolder"></param>
		/// <param name="strStandardInput">Text to pass to the command as input, may be n/a, in which case pass it a null value.</param>
		/// <param name="waitForExit">If you don't need to wait for the exit, call it with this param as 'false', this is helpful for calling programs that daemonize, such as in starting Server Manager</param>
		/// <returns></returns>
		protected string runLocalCommand(string strCommand, string strFolder, string strStandardInput, bool waitForExit)
		{
			return runLocalCommand(strCommand, strFolder, strStandardInput, waitForExit, true);
		}

        // create a remote process with no visibility of the executing cmd for security reasons
        public bool runCommand(string strCommand, string strFolder)
        {
            LogAudit(String.Format("Running command: '{0}'    Folder: '{1}'", strCommand, strFolder), MobileAdminSettings.LogLevelEnum.Verbose);
            int pid = createProcess("cmd.exe", "/c " + strCommand, strFolder);

            try
            {// a command that times out gets killed
                if (IsLocalServer)
                {
                    Process localProcess = Process.GetProcessById(pid);
                    if (localProcess.WaitForExit(1000))//Wait for 1 sec to determine if process exited
                    {
                        return false;
                    }
                }

                long starttickcount = System.Environment.TickCount;
                
                ManagementObject process = this.GetManagementObject("Select * from Win32_Process where ProcessId = " + pid.ToString());
                while (process != null)
                {
                    if(System.Environment.TickCount - starttickcount > cmd_timeout)
                    {//If cmd hasn't finished within the command timeout it needs to be killed.
                        killProcessTree(pid, System.Environment.TickCount + 10000);
                        return true;
                    }
                    System.Threading.Thread.Sleep(500);
                    process = this.GetManagementObject("Select * from Win32_Process where ProcessId = " + pid.ToString());
                }
                return false;
            }
            catch (ArgumentException)//Exception thrown when process does not exist anymore
            {
                LogAudit(String.Format("runCommand process {0} not found", pid), MobileAdminSettings.LogLevelEnum.Debug);
                return false;
            }
        }

        public void killProcessTree(int pid, int endtimeout)
        {
            ManagementObject process = this.GetManagementObject("Select * from Win32_Process where ProcessId = " + pid.ToString());
            while (process != null && endtimeout > System.Environment.TickCount)
            {
                if (IsLocalServer)
                {
                    try
                    {
                        Process localproc = Process.GetProcessById(pid);
                        localproc.Kill();
                    }
                    catch(Exception ex)
                    {
                        LogAudit(ex.ToString(), MobileAdminSettings.LogLevelEnum.Warning);
                    }
                }
                else
                {
                    try
                    {
                        process.InvokeMethod("Terminate", null);
                    }
                    catch (Exception ex)
                    {
                        LogAudit(ex.ToString(),MobileAdminSettings.LogLevelEnum.Warning);
                    }
                }
                
                System.Threading.Thread.Sleep(100);
                process = this.GetManagementObject("Select * from Win32_Process where ProcessId = " + pid.ToString());
            }

            ManagementObjectCollection children = this.GetManagementObjectSet("Select * from Win32_Process where ParentProcessId = " + pid.ToString());
            foreach (ManagementObject child in children)
            {
                killProcessTree(Int32.Parse(child["ProcessId"].ToString()), endtimeout);
            }
        }



        // create a remote process with no visibility of the executing cmd for security reasons
        public int createProcess(string strCommand, string args, string strFolder)
        {
            if (IsLocalServer)
            {
                if (args == null)
                {   // a whole command line: its program, then the arguments
                    System.Text.RegularExpressions.Match line = System.Text.RegularExpressions.Regex.Match(strCommand, "^\\s*(\"[^\"]*\"|\\S+)\\s*(.*)$");
                    strCommand = line.Groups[1].Value.Trim('"');
                    args = line.Groups[2].Value;
                }
                Process myprocess = new Process();
                myprocess.StartInfo.CreateNoWindow = true;
                myprocess.StartInfo.WorkingDirectory = strFolder;
                myprocess.StartInfo.FileName = strCommand;
                myprocess.StartInfo.Arguments = args;
                myprocess.StartInfo.UseShellExecute = false;
                myprocess.Start();
                int localPid = myprocess.Id;
                myprocess.Dispose();
                return localPid;
            }

            this.wmiApp = null;
            this.scope = null;

            // connection attempted using GetServerScope() which 
            // uses ConnectionOptions so we can set the username and password
            ManagementClass processClass = new ManagementClass(GetServerScope(), new ManagementPath("Win32_Process"), null);
            ManagementClass proc_startup = new ManagementClass(GetServerScope(), new ManagementPath("Win32_ProcessStartup"), null);
            ManagementObject info = proc_startup.CreateInstance();
            // Create the process hidden
            info["CreateFlags"] = 16;
            info["ShowWindow"] = 0;//SW_HIDE 

            // Obtain in-parameters for the method
            ManagementBaseObject inParams = processClass.Methods["Create"].InParameters;
            // Add the input parameters.
            inParams["CommandLine"] = strCommand + " " + args;
            inParams["CurrentDirectory"] = strFolder;
            inParams["ProcessStartupInformation"] = info;
            // Execute the method
            ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);

            uint ReturnValue = (uint)outParams["ReturnValue"];
            if (ReturnValue == 8) //unknown failure
            {
                // Accounts that have never logged on to Windows on some servers fail with this code.
                // A successful command run will create a directory and registry key for the new user profile.
                // Read the default profile from the registry, then retry the command.
                // Rember to clear the scope so it pccks up the new default path

                this.scope = null;

                wmiApp = "default";
                const uint HKEY_LOCAL_MACHINE = 0x80000002;
                ManagementClass regProv = new ManagementClass(GetServerScope(), new ManagementPath("StdRegProv"), null);
                object[] methodArgs = { HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList", "DefaultUserProfile", "" };
                regProv.InvokeMethod("GetStringValue", methodArgs);
                // This is a string containing the default profile path
                wmiApp = null;
                scope = null;

                outParams = processClass.InvokeMethod("Create", inParams, null);
                ReturnValue = (uint)outParams["ReturnValue"];
            }

            if (ReturnValue != 0)
            {
                String tmp = GetLocalString("Error running command exit code");
                if (ReturnValue == 2) //access denied
                  tmp += GetLocalString("Run Command Error 2");
                else if (ReturnValue == 3) //insufficient privilege
                    tmp += GetLocalString("Run Command Error 3");
                else if (ReturnValue == 8) //unknown failure
                    tmp += GetLocalString("Run Command Error 8");
                else if (ReturnValue == 9) //path not found
                    tmp += GetLocalString("Run Command Error 9");
                else if (ReturnValue == 21) //invalid parameter
                    tmp += GetLocalString("Run Command Error 21");
                else
                    tmp += ReturnValue;
                LogAudit(tmp, MobileAdminSettings.LogLevelEnum.Warning);

                throw new Exception(tmp);
            }

            System.Threading.Thread.Sleep(2000);
            return Int32.Parse(outParams["ProcessId"].ToString());
        }

        public int ConnectToShare(string strShare)
		{
            if(ConnectAsUsername == this.WindowsUsername && ConnectAsPassword == this.WindowsPassword)
            {	
                // if the username and password is the same as the login for this web server we dont need to connect to a share
                // because we are already logging on to the share
                return CONNECT_NOERROR;
            }

			NetResource nr = new NetResource();
			nr.dwScope = NetResource.RESOURCE_GLOBALNET;// connected resource
			nr.dwType  = NetResource.RESOURCETYPE_DISK;//
			nr.dwDisplayType = NetResource.RESOURCEDISPLAYTYPE_SHARE;//
			nr.dwUsage = NetResource.RESOURCEUSAGE_CONNECTABLE;// use WNetAddConnection to mount (Flags should be 0).
			nr.LocalName = null;	// no local machine
            nr.RemoteName= strShare;// address to the remote machine
			nr.Provider  = null;	// do not supply a provider (WNetAddConnection populates this member for us)

			int returnValue;
			try
			{
				returnValue = WNetAddConnection2(nr, this.ConnectAsPassword, this.ConnectAsUsername, 0);
			}
			catch (DllNotFoundException)
			{
				// mpr is missing where the server does not run on Windows: shares are folders there (SharesFolder).
				return CONNECT_NOERROR;
			}

            if(returnValue != CONNECT_NOERROR)
            {
                try
                {
                    LogAudit(String.Format("User {0} could not connect to share {1} error:{2}", this.ConnectAsUsername, strShare, returnValue), MobileAdminSettings.LogLevelEnum.Warning);
                }
                catch(Exception)
                {}
            }

            return returnValue;
		}
    }
}
