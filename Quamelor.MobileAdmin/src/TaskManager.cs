/*
 * Serves a task-manager view over WMI as XML documents: a menu, a process list, per-process
 * details, a kill action and a performance summary. Each page is a method wrapped in a
 * MobileAdminCommand, and CreateUrl turns it into a link, so pages reach each other through URLs
 * that carry "pid" where needed. KillProcess calls WMI Terminate, polls until the process is gone,
 * and then returns the confirmation together with a fresh process list. DisplayPerformance adds
 * CPU, paging-file, handle, thread and memory figures from the same WMI classes.
 */
using System;
using System.Collections;
using System.Management;
using System.Threading;

namespace Quamelor.MobileAdmin {
	public class TaskManager : WMIPage {
		
		/// <summary>
		/// The menu offers the two command pages plus a Back link to the server home page.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage() {
			XmlList document = new XmlList(GetLocalString("Task Manager"), false, null, null, -1, true, null, "proc.png");
			document.AddItem(GetLocalString("Processes"), CreateUrl(new MobileAdminCommand(this.DisplayProcesses)));
			document.AddItem(GetLocalString("Performance"), CreateUrl(new MobileAdminCommand(this.DisplayPerformance)));
			document.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
			return document;
		}
		
		protected MobileAdminDocument DisplayProcesses() {
			// Processes come back ordered by ProcessID, so the list reads in PID order.
			ArrayList SortedProcessList = GetSortedManagementObjectSet("Win32_Process", "ProcessID");
			XmlList document = new XmlList(String.Format(GetLocalString("Processes Title"), ServerName),
				false,
				Request,
				40,
				true,
				CreateUrl(new MobileAdminCommand(DisplayProcesses)),
				"proc.png");
			foreach (ManagementObject processObj in SortedProcessList) {				
				string[] args = new string[2];
				// InvokeMethod writes GetOwner's output parameters back into args; args[0]
				// receives the user name.
				processObj.InvokeMethod("GetOwner", args);
				// Each item reads "pid - name (owner)", for example "4 - System (SYSTEM)".
				string key = processObj["ProcessID"].ToString() + " - " + processObj["Name"].ToString() + " (" + args[0] + ")";
				document.AddItem(key, CreateUrl(new MobileAdminCommand(DisplayProcess), new string[] { "pid", processObj["ProcessID"].ToString() }));
			}
			document.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			return document;
		}
		
		protected MobileAdminDocument DisplayProcess() {
			string pid = Request.QueryString["pid"];
			ManagementObject processObj = null;
			uint pidNumber;
			// Only a pid that parses as uint is put into the WQL query; any other text leads to
			// the not-found popup.
			if (uint.TryParse(pid, out pidNumber))
				processObj = GetManagementObject("select * from Win32_Process where ProcessID=" + pidNumber);
			if (processObj == null) {
				// For an unknown process the reply is a 404 popup that also clears the cached
				// service home page.
				Response.StatusCode = 404;
				XmlPopup popupDocument = new XmlPopup(String.Format(GetLocalString("ProcessNotFound"), pid), ServiceHomePage);
				popupDocument.AddClearCache(ServiceHomePage);
				return popupDocument; 
			}
			XmlForm document = new XmlForm(String.Format(GetLocalString("Process"), processObj["Name"].ToString() ), "proc.png");
			
			document.AddLabel(GetLocalString("Image Name"), processObj["Name"].ToString());
			document.AddLabel(GetLocalString("PID"), processObj["ProcessID"].ToString());
			
			string[] args = new string[2];
			processObj.InvokeMethod("GetOwner", args);
			document.AddLabel(GetLocalString("Owner Name"), args[0]);
			
			try {
				// we are in a try since this data may not be available
				ManagementObject perfProcObj = GetManagementObject("select * from Win32_PerfFormattedData_PerfProc_Process where IDProcess=" + pidNumber);
				// A missing performance object makes this line throw, and the catch below drops
				// the CPU label.
				document.AddLabel(GetLocalString("CPU"), perfProcObj["PercentProcessorTime"].ToString() + " %");
			} catch(Exception) {}
			// UserModeTime and KernelModeTime are in 100-nanosecond units, the same unit as
			// TimeSpan ticks, so their sum converts directly into elapsed CPU time.
			string cpuTime = new TimeSpan((long)((ulong)processObj["UserModeTime"] + (ulong) processObj["KernelModeTime"])).ToString();
			// The fractional seconds are cut off, so "00:01:23.4560000" is shown as "00:01:23".
			if (cpuTime.IndexOf(".") >= 0)
				cpuTime = cpuTime.Substring(0, cpuTime.IndexOf("."));
			document.AddLabel(GetLocalString("CPU Time"), cpuTime);

			document.AddLabel(GetLocalString("Mem Usage"), formatKBytes((ulong)processObj["WorkingSetSize"]));
			document.AddLabel(GetLocalString("Handles"), processObj["HandleCount"].ToString());
			document.AddLabel(GetLocalString("Threads"), processObj["ThreadCount"].ToString());
			
			document.AddLink(GetLocalString("Back"), CreateUrl(new MobileAdminCommand(this.DisplayProcesses)), "cancel");
			
			// Process 0 never gets a Kill action; every other process gets a confirmed post to
			// KillProcess carrying its pid.
			if (!(processObj["ProcessID"].ToString()).Equals("0")) {
				document.AddPost(GetLocalString("Kill"), CreateUrl(new MobileAdminCommand(this.KillProcess), new string[] { "pid", processObj["ProcessID"].ToString() }), "command=kill", GetLocalString("Confirm kill process", processObj["Name"].ToString()), null, GetLocalString("Killing Process"));
			}
			
			return document;
		}
		
		protected MobileAdminDocument KillProcess() {
			string pid = Request.QueryString["pid"];
			
			try {
				ManagementObject processObj = null;
				uint pidNumber;
				if (uint.TryParse(pid, out pidNumber))
					processObj = GetManagementObject("select * from Win32_Process where ProcessID = " + pidNumber);
				if (processObj == null) {
					XmlPopup popupDocument = new XmlPopup(String.Format(GetLocalString("ProcessNotFound"), pid), CreateUrl(new MobileAdminCommand(DisplayProcesses)));
					popupDocument.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcesses)));
					return popupDocument;
				}
			
				// The return URL and name are read before Terminate, while the process object
				// still describes a running process.
				string returnUrl = CreateUrl(new MobileAdminCommand(DisplayProcess), new string[] { "pid", processObj["ProcessID"].ToString() });
				string processName = processObj["Name"].ToString();
			
				// Terminate returns a numeric status: 0 means success, and 2, 3, 8, 9 and 21 map
				// to specific error popups, while any other value is shown in a generic one.
				int ret = int.Parse(processObj.InvokeMethod("Terminate", null).ToString());
				switch(ret) {
					case 0:
						LogAudit("Process killed: " + processName + " pid:" + pid);
						XmlPopup document = new XmlPopup(GetLocalString("Process Killed"), 
								CreateUrl(new MobileAdminCommand(DisplayProcesses)));
						// The cached detail page of the killed process is cleared so it is not
						// shown again from cache.
						document.AddClearCache(returnUrl);
					
						// wait then refresh
						processObj = GetManagementObject("Select * from Win32_Process where ProcessId = " + pidNumber);
						// Polls every 500 ms for up to 5000 ms until the process no longer exists.
						// A process that exits after 1.2 s is seen gone at the third check, at
						// about 1.5 s.
						long firstTime = Environment.TickCount;
						while (processObj != null && (Environment.TickCount - firstTime) < 5000) {
							Thread.Sleep(500);
							processObj = GetManagementObject("Select * from Win32_Process where ProcessId = " + pidNumber);
						}
					
						// If the process still exists after the wait, the popup instead clears the
						// cached process list and is returned alone.
						if (processObj != null) {
							document.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcesses)));
							return document;
						}
						
					
						// Once the process is gone, the reply carries the popup plus a freshly
						// built process list, so the client can show the updated list at once.
						MultipartDocument multiDocument = new MultipartDocument();
						multiDocument.AddDocument(document, "text/xml", null);
						multiDocument.AddDocument(DisplayProcesses(), "text/xml", ServiceHomePage);
						return multiDocument;
					case 2:
						document = new XmlPopup(GetLocalString("Error: Access denied"));
						return document;
					case 3:
						return new XmlPopup(GetLocalString("Error: Insufficient privilege"));
					case 8:
						return new XmlPopup(GetLocalString("Error: Unknown failure"));
					case 9:
						return new XmlPopup(GetLocalString("Error: Path not found"));
					case 21:
						return new XmlPopup(GetLocalString("Error: Invalid parameter"));
					
				default:
					return new XmlPopup(String.Format(GetLocalString("Unknown Error"), ret));
				}
			} catch (WMIPageException e) {
				// WMI failures give a 400 popup whose message includes the exception text, and the
				// cached process list is cleared.
				Response.StatusCode = 400;
				XmlPopup errorDocument = new XmlPopup(String.Format(GetLocalString("Unknown Error"), e.ToString()),
						CreateUrl(new MobileAdminCommand(DisplayProcesses)));
				errorDocument.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayProcesses)));
				return errorDocument;
			}
		}
		
		protected MobileAdminDocument DisplayPerformance() {
			const string strTitle = "Performance Title";
		
			XmlForm document = new XmlForm(GetLocalString(strTitle, ServerName), "proc.png");
			document.AddLabel(GetLocalString("CPU Usage"));
			// One line per processor, showing its current LoadPercentage.
			ManagementObjectCollection cpuSet = GetManagementObjectSet("Win32_Processor");
			foreach (ManagementObject cpuObj in cpuSet) {
				document.AddLabel("   " + cpuObj["DeviceID"].ToString() + ":", cpuObj["LoadPercentage"].ToString() + "%");
			}
			
			ManagementObject osObj = GetManagementObject("Win32_OperatingSystem");
			document.AddLabel(GetLocalString("PF Usage"));
			// Used paging-file space is total minus free. For example 2048000 - 1024000 gives
			// 1024000, passed to formatMBytes.
			document.AddLabel("   " + GetLocalString("Used"), formatMBytes((ulong)osObj["SizeStoredInPagingFiles"] - (ulong)osObj["FreeSpaceInPagingFiles"]));
			document.AddLabel("   " + GetLocalString("Available"), formatMBytes((ulong)osObj["FreeSpaceInPagingFiles"]));
			document.AddLabel("   " + GetLocalString("Total"), formatMBytes((ulong)osObj["SizeStoredInPagingFiles"]));
			
			ulong handles = 0, threads = 0;
			ManagementObjectCollection processSet = GetManagementObjectSet("Win32_Process");
			int processCount = 0;
			// Handle and thread totals are sums over every process returned in this one query;
			// processCount counts the same set.
			foreach (ManagementObject processObj in processSet) {
				handles += ulong.Parse(processObj["HandleCount"].ToString());
				threads += ulong.Parse(processObj["ThreadCount"].ToString());
				processCount++;
			}
			ManagementObject sysObj = GetManagementObject("Win32_ComputerSystem");
			document.AddLabel(GetLocalString("Totals"));
			document.AddLabel("   " + GetLocalString("Handles"), handles.ToString());
			document.AddLabel("   " + GetLocalString("Threads"), threads.ToString());
			document.AddLabel("   " + GetLocalString("ProcessCount"), processCount.ToString());
			document.AddLabel(GetLocalString("Physical Memory"));
			// As on the system summary, TotalPhysicalMemory is passed unchanged, while
			// FreePhysicalMemory is in kilobytes and is multiplied by 1024.
			if (sysObj["TotalPhysicalMemory"] != null) 
				document.AddLabel("   " + GetLocalString("Total"), formatKBytes((ulong)sysObj["TotalPhysicalMemory"]));
			if (osObj["FreePhysicalMemory"] != null)
				document.AddLabel("   " + GetLocalString("Available"), formatKBytes((ulong)osObj["FreePhysicalMemory"] * 1024));
			
			document.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			
			return document;
		}
	}
}
