/*
 * Serves the mobile admin pages for Windows services on the machine named by ServerName: a sorted
 * list, a details form, and handlers for start, stop, restart, pause, resume, startup-type change
 * and start with parameters. Each handler reads the service name from the "name" query parameter
 * and re-queries Win32_Service through WMI with that name passed through EscapeWql. It then calls
 * a WMI method and returns a popup that leads back to the details page and clears its cached copy.
 * Start with parameters instead calls the service control manager through advapi32.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Web;
using System.Collections;
using System.DirectoryServices;
using System.Threading;
using ActiveDs;



namespace Quamelor.MobileAdmin
{
	public class ServiceManager : WMIPage
	{
		/// <summary>
		/// Used only by StartWithParameters, which passes the handle from OpenSCManager here.
		/// </summary>
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
		private static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint desiredAccess);

		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
		private static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string[] lpServiceArgVectors);

  		/// <summary>
  		/// The two access masks below are passed to OpenSCManager and OpenService in
  		/// StartWithParameters.
  		/// </summary>
  		private const uint STANDARD_RIGHTS_REQUIRED = 983040u;
  		private const uint SERVICE_ALL_ACCESS = 983551u;
  		private const uint SC_MANAGER_ALL_ACCESS = 983103u;

		/// <summary>
		/// Makes a value fit inside a single-quoted WQL string literal. It is also used by
		/// ServiceRestarter, which is why it is internal static.
		/// </summary>
		internal static string EscapeWql(string value)
		{
			// Null is returned unchanged, so callers concatenate an empty value into the query.
			if (value == null)
			{
				return value;
			}
			// Backslashes are doubled before quotes are escaped, so the escape added for a quote
			// is not doubled again. For example, O'B\x becomes O\'B\\x.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		/// <summary>
		/// The list comes back sorted by DisplayName. Each entry links to DisplayServiceDetails
		/// with the service Name, not its display name, as the "name" parameter.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			ArrayList services = GetSortedManagementObjectSet("Win32_Service","DisplayName");
			XmlList list = new XmlList(string.Format(GetLocalString("Services"),ServerName),false,this.Request,40,true,null,"srvs.png");

			String icon;
			foreach (System.Management.ManagementObject service in services)
			{
				icon = null;
				// The icon follows State. Any state other than Running, Stopped or Paused, such as
				// a pending state, gets the plain service icon.
				if (service["State"].ToString().Equals("Running"))
				{
					icon = "srvs_start.png";
				}
				else if (service["State"].ToString().Equals("Stopped"))
				{
					icon = "srvs_stop.png";
				}
				else if (service["State"].ToString().Equals("Paused"))
				{
					icon = "srvs_pause.png";
				}
				else
				{
					icon = "srvs.png";
				}

				list.AddItem(service["DisplayName"].ToString(), this.CreateUrl(new MobileAdminCommand(DisplayServiceDetails),"name",(string) service["Name"])
					, icon);
			}

			// When there are no entries, a form with a label replaces the list, and that form has
			// no Back link.
			if (list.Empty)
			{
				XmlForm form = new XmlForm(String.Format(GetLocalString("Services"),ServerName));
				form.AddLabel(GetLocalString("No Services"));
				return form;
			}
			
			list.AddLink(GetLocalString("Back"), this.ServerHomePage, "cancel");

			return list;
		}

		/// <summary>
		/// Builds the details form. The actions it offers depend on the current State, and its Save
		/// submit goes to SaveService.
		/// </summary>
		private MobileAdminDocument DisplayServiceDetails()
		{
			string serviceName = this.Request.QueryString["name"];
			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
		
			XmlForm form = new XmlForm(service["DisplayName"].ToString());
			form.AddLabel(GetLocalString("Service Name"), (string) service["Name"]);
			form.AddLabel(GetLocalString("Display Name"), (string) service["DisplayName"]);
			// When WMI gives no PathName, the executable path is read through the ADSI WinNT
			// provider with the connect-as credentials. Any failure there shows an empty label
			// instead of ending the page.
			if (service["PathName"] != null){
				form.AddLabel(GetLocalString("Executable"), (string) service["PathName"]);
			}else{
				try{
					DirectoryEntry e = new DirectoryEntry("WinNT://"+ServerName+"/"+((string) service["Name"]),ConnectAsUsername,ConnectAsPassword);
					ActiveDs.IADsService w = (ActiveDs.IADsService) e.NativeObject;
					form.AddLabel(GetLocalString("Executable"), w.Path);
					e.Close();
				}catch (Exception e){
					form.AddLabel(GetLocalString("Executable"), "");
				}
			}

			String[] startupTypes = {GetLocalString("StartupType Automatic"), GetLocalString("StartupType Manual"), GetLocalString("StartupType Disabled")};
			// The index follows the order of startupTypes. "Manual" selects 1 and "Disabled"
			// selects 2, and every other StartMode, including "Auto", falls to 0 (Automatic).
			int startupSelected = 0;
			switch ((string) service["StartMode"])
			{
				case "Manual" : startupSelected = 1; break;
				case "Disabled" : startupSelected = 2; break;

			}
			// The select is keyed by the localised "Startup type" label, and SaveService reads the
			// posted value under that same key.
			form.AddSelect(GetLocalString("Startup type"), startupTypes, null, startupSelected);
			form.AddLabel(GetLocalString("Service status"), (string) service["State"]);
            // In a state not listed here, such as a pending one, no start, stop, pause or resume
            // action is offered.
            switch (service["State"].ToString())
			{
                case "Stopped":
                    form.AddLink(GetLocalString("Start with Parameters"), this.CreateUrl(new MobileAdminCommand(DisplayStartWithParameters), "name", serviceName));
                    form.AddPost(GetLocalString("Start"), this.CreateUrl(new MobileAdminCommand(this.StartService), "name", serviceName), "command=start"
                        ,null,null, GetLocalString("Starting service"));
                    break;
                case "Running":
					// Restart stops the service first, so it is offered only when the service
					// accepts a stop.
					if ((bool) service["AcceptStop"])
					{
	                    form.AddPost(GetLocalString("Restart"), this.CreateUrl(new MobileAdminCommand(this.RestartService), "name", serviceName), "command=restart"
						,string.Format(GetLocalString("Confirm Restart"), (string) service["Name"]),null, GetLocalString("Restarting service"));
					}
					if ((bool) service["AcceptPause"])
					{
	 	                form.AddPost(GetLocalString("Pause"), this.CreateUrl(new MobileAdminCommand(this.PauseService), "name", serviceName), "command=pause"
						,string.Format(GetLocalString("Confirm Pause"), (string) service["Name"]),null, GetLocalString("Pausing service"));
					}
					if ((bool) service["AcceptStop"])
					{
	 	                form.AddPost(GetLocalString("Stop"), this.CreateUrl(new MobileAdminCommand(this.StopService), "name", serviceName), "command=stop"
						,string.Format(GetLocalString("Confirm Stop"), (string) service["Name"]),null, GetLocalString("Stopping service"));
					}
                    break;
                case "Paused":
                    form.AddPost(GetLocalString("Resume"), this.CreateUrl(new MobileAdminCommand(this.ResumeService), "name", serviceName), "command=resume"
                        ,null,null, GetLocalString("Resuming service"));
                    break;
            }

			form.AddSubmit(GetLocalString("Save"), this.CreateUrl(new MobileAdminCommand(this.SaveService), "name", serviceName), GetLocalString("Saving Service"));
			form.AddLink(GetLocalString("Back"), this.ServiceHomePage, "cancel");
			return form;

		}

		/// <summary>
		/// Changes the start mode only when the posted label differs from the current one. Each
		/// outcome is returned as a popup.
		/// </summary>
		private MobileAdminDocument SaveService()
		{
			String serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);
			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			string currentStartup = service["StartMode"].ToString();
			// StartMode "Auto" is mapped to its localised label. "Manual" and "Disabled" are
			// compared by their raw WMI text, so they count as unchanged only when the posted
			// label equals that text.
			if (currentStartup.ToLower().Equals("auto"))
			{
				currentStartup = GetLocalString("StartupType Automatic");
			}
			int errCode = 0;
			string startup = this.Request.Form[GetLocalString("Startup type")];
			if (!currentStartup.Equals(startup))
			{
				// ChangeStartMode takes the mode by its WMI name, so the localised label is mapped back to it.
				string[] startupTypes = {GetLocalString("StartupType Automatic"), GetLocalString("StartupType Manual"), GetLocalString("StartupType Disabled")};
				// For example, posting the localised Manual label gives index 1, which sends
				// "Manual". A value matching no label has index -1 and is passed through as
				// posted.
				int mode = Array.IndexOf(startupTypes, startup);
				object[] parms = {mode < 0 ? startup : new string[] {"Automatic", "Manual", "Disabled"}[mode]};
				// The WMI return code is parsed into an int. A code of 0 is success, and any other
				// code selects a localised message keyed "ServiceError-" plus the code, such as
				// "ServiceError-2".
				errCode = int.Parse(service.InvokeMethod("ChangeStartMode", parms).ToString());
				if (errCode == 0)
				{
					LogAudit("Changed startup mode of service:"+service["Name"]);
					XmlPopup p = new XmlPopup(string.Format(GetLocalString("Changed Startup Type"),currentStartup, startup), url);
					p.AddClearCache(url);
					return p;
				}else{
					XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
					p.AddClearCache(url);
					return p;
				}
			}
			return new XmlPopup(string.Format(GetLocalString("No Change to Startup Type"),currentStartup));
		}

		private MobileAdminDocument StartService()
		{
			string serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);

			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			int errCode = int.Parse(service.InvokeMethod("StartService",null).ToString());
			if (errCode == 0)
			{
				LogAudit("Started service:"+service["Name"]);
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("Starting"), service["Name"]), url);
				// On success the home list is also cleared, so its state icon is fetched fresh.
				p.AddClearCache(url);
				p.AddClearCache(ServiceHomePage);
				return p;
			}else{
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
				p.AddClearCache(url);
				return p;
			}
		}

		private MobileAdminDocument StopService()
		{
			string serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);

			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			int errCode = int.Parse(service.InvokeMethod("StopService",null).ToString());
			if (errCode == 0)
			{
				LogAudit("Stopped service:"+service["Name"]);
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("Stopping"), service["Name"]), url);
				p.AddClearCache(url);
				p.AddClearCache(ServiceHomePage);
				return p;
			}else if (errCode == 10){
				XmlPopup p = new XmlPopup(GetLocalString("Error: service already stopped"), url);
				p.AddClearCache(url);
				return p;
			}else{
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
				p.AddClearCache(url);
				return p;
			}
		}

		private MobileAdminDocument RestartService()
		{
			// The limit counts polls of about one second each while waiting for the service to
			// stop.
			const int MAX_TIME = 30;
			string serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);

			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			int errCode = int.Parse(service.InvokeMethod("StopService",null).ToString());
			switch (errCode)
			{
				// Both 0 and 10 continue to the start step. Any other code leaves the switch and
				// reaches the generic error popup at the end.
				case 0:
				case 10:
					// The object is fetched again because the instance used to call StopService
					// still carries the state it was read with.
					service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
					int time = 0;
					while (!service["State"].ToString().Equals("Stopped"))
					{
						System.Threading.Thread.Sleep(1000);
						service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
						time++;
						// The counter is checked after each sleep and refetch, so the timeout
						// popup comes after the 31st poll still not showing Stopped, about 31
						// seconds in.
						if (time > MAX_TIME)
						{
							XmlPopup p = new XmlPopup(GetLocalString("Error: service restart timed out"), url);
							p.AddClearCache(url);
							return p;
						}
					}
					// The start is invoked on the most recently fetched object, which has just
					// reported Stopped.
					errCode = int.Parse(service.InvokeMethod("StartService",null).ToString());
					if (errCode == 0)
					{
						LogAudit("Restarted service:"+service["Name"]);
						XmlPopup p = new XmlPopup(string.Format(GetLocalString("Restarted"), service["Name"]), url);
						p.AddClearCache(this.ServiceHomePage);
						p.AddClearCache(url);
						return p;
					}else{
						XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
						p.AddClearCache(url);
						return p;
					}
			}
			XmlPopup p2 = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
			p2.AddClearCache(url);
			return p2;			
		}


		private MobileAdminDocument PauseService()
		{
			string serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);

			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			int errCode = int.Parse(service.InvokeMethod("PauseService",null).ToString());
			if (errCode == 0)
			{
				LogAudit("Paused service:"+service["Name"]);
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("Pausing"), service["Name"]), url);
				p.AddClearCache(this.ServiceHomePage);
				p.AddClearCache(url);
				return p;
			}else{
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
				p.AddClearCache(url);
				return p;
			}
		}

		private MobileAdminDocument ResumeService()
		{
			string serviceName = this.Request.QueryString["name"];
			String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);

			ManagementObject service = GetManagementObject("select * from Win32_Service where Name='"+EscapeWql(serviceName)+"'");
			int errCode = int.Parse(service.InvokeMethod("ResumeService",null).ToString());
			if (errCode == 0)
			{
				LogAudit("Resumed service:"+service["Name"]);
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("Resuming"), service["Name"]), url);
				p.AddClearCache(this.ServiceHomePage);
				p.AddClearCache(url);
				return p;
			}else{
				XmlPopup p = new XmlPopup(string.Format(GetLocalString("ServiceError-"+errCode)), url);
				p.AddClearCache(url);
				return p;
			}
		}

		/// <summary>
		/// Shows a single text field for the start arguments. Its submit goes to
		/// StartWithParameters, and its Back link returns to the details page.
		/// </summary>
		private MobileAdminDocument DisplayStartWithParameters()
		{
			string serviceName = this.Request.QueryString["name"];
			XmlForm form = new XmlForm(serviceName);

			form.AddTextfield(GetLocalString("Start parameters"),"", true);

			form.AddSubmit(GetLocalString("Start"), 
				this.CreateUrl(new MobileAdminCommand(this.StartWithParameters), "name", serviceName), GetLocalString("Starting service"));
			form.AddLink(GetLocalString("Back"), this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName), "cancel");

			return form;
		}

		/// <summary>
		/// Starts the service through the service control manager instead of WMI, so the text typed
		/// into the form can be handed to it as a start argument.
		/// </summary>
		private MobileAdminDocument StartWithParameters()
		{
            string serviceName = this.Request.QueryString["name"];
            String url = this.CreateUrl(new MobileAdminCommand(this.DisplayServiceDetails), "name", serviceName);
            // The form field is read under the same localised label that
            // DisplayStartWithParameters used to create it.
            string parameters = this.Request.Form[GetLocalString("Start parameters")];

            bool success;
            try
            {
                // Passing ServerName opens the service control manager of that machine, not
                // necessarily the local one.
                IntPtr scManager = OpenSCManager(this.ServerName,null, SC_MANAGER_ALL_ACCESS);
                IntPtr service = ServiceManager.OpenService(scManager, serviceName, SERVICE_ALL_ACCESS);
                // The whole text is sent as one argument, matching the count of 1 given to
                // StartService.
                string[] sParms = {parameters};
                success = ServiceManager.StartService(service,1,sParms);
            }
            catch (TypeLoadException e)
            {
                // advapi32 is missing where the server does not run on Windows (DllNotFound or EntryPointNotFound).
                return new XmlPopup("Error: " + e.Message, url);
            }
            if (success) 
            {
                MultipartDocument m = new MultipartDocument();
                XmlPopup p = new XmlPopup(GetLocalString("Service Started"), url);
                p.AddClearCache(this.ServiceHomePage);
                p.AddClearCache(url);
                return p;
            }
            else 
            {
                // On failure the popup shows the numeric Win32 error from Marshal instead of a
                // localised message.
                XmlPopup p = new XmlPopup("Error: " + Marshal.GetLastWin32Error().ToString(), url);
                p.AddClearCache(url);
                return p;
            }
		}

	}
}
