/*
 * Serves the mobile admin pages for a server's Windows event logs over WMI: a home page listing
 * each log file, a paged listing of one log's events, a detail view of a single event, and the
 * clear action. Log names and record numbers travel between pages in the "log" and "rec"
 * query-string values of URLs built by CreateUrl, and every WQL query inserts the log name through
 * EscapeWql. Event type codes come from GetEventType, which falls back to the textual Type
 * property, and they feed the icon and label helpers. Queries that touch event records, or that
 * clear a log, first enable privileges on the shared server scope.
 */
using System;
using System.Collections;
using System.Web;
using System.Management;
namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Displays and clears the event logs of a server.
	/// </summary>
	public class EventLogViewer : WMIPage
	{
		/// <summary>
		/// Page size handed to XmlUnsortedList in DisplayLog, whose AddItem reports when the page
		/// is full.
		/// </summary>
		private const int MAX_EVENTS=25;

		/// <summary>
		/// The values of Win32_NTLogEvent.EventType.
		/// </summary>
		private enum EventType : byte { Unknown=0, Error=1, Warning=2, Information=3, Success=4, Failure=5 }
		

		/// <summary>
		/// Lists the server's event log files sorted by LogFileName, each linking to DisplayLog
		/// with its name in the "log" query value; a file whose name cannot be read is skipped.
		/// </summary>
		protected override MobileAdminDocument DisplayServiceHomePage()
		{
			String serviceTitle = "Logs Title";
			XmlList serviceHome=new XmlList(GetLocalString(serviceTitle,ServerName),true,this.Request,40,true,null,"evt.png");
		
	
			// for each log 
			ArrayList logSet=GetSortedManagementObjectSet("Win32_NTEventlogFile","LogFileName");
			foreach (ManagementObject logFile in logSet)
			{	
				String logName=GetProperty(logFile,"LogFileName");
				if (logName!=null) serviceHome.AddItem(logName,CreateUrl(new MobileAdminCommand(DisplayLog),"log",logName),"evt.png");
			}
			
			// The clear form here carries only the command=clear field and a confirmation prompt,
			// with no target URL of its own.
			serviceHome.AddPost(GetLocalString("Clear Events"),null,"command=clear",GetLocalString("Clear Events Confirm"),null,GetLocalString("Clearing Event Log"));
			serviceHome.AddLink(GetLocalString("Back"),this.ServerHomePage,"cancel");
			return serviceHome;
		}
		
		/// <summary>
		/// Displays the events in a specified log, newest first
		/// </summary>
		/// <returns></returns>
		protected MobileAdminDocument DisplayLog()
		{
			// A post back to this page, such as from a clear form, clears the log named in the
			// query string instead of listing it.
			if (IsPost()) return ClearEventLog(); // Clear Event Log test
			
			
			String log=this.Request.QueryString["log"];
			XmlUnsortedList events=new XmlUnsortedList(String.Format(GetLocalString("Log Title"),log,ServerName),Request,MAX_EVENTS,true,"evt.png");
			
			String strQuery="select * from Win32_NTLogEvent where Logfile = '"+EscapeWql(log)+"'";
			// On a later page this limits the listing to records at or below the number saved as
			// NextStart on the previous page; e.g. a start of 500 lists record 500 and lower.
			if (events.CurrentStart!=null) strQuery+=" and RecordNumber <= "+events.CurrentStart;
			
			// Set before the query runs so that logs needing privileges, such as Security, can be
			// read through the shared scope.
			GetServerScope().Options.EnablePrivileges=true;
			ManagementObjectCollection logSet=GetManagementObjectSet(strQuery);
			
			Response.ContentType="text/xml";

			ManagementObjectCollection.ManagementObjectEnumerator enumerator=logSet.GetEnumerator();
			while (enumerator.MoveNext())
			{	
				ManagementObject logEvent=(ManagementObject) enumerator.Current;
				
				// event type, time, source, and details

				byte type=GetEventType(logEvent);
				
				String date=GetProperty(logEvent,"TimeGenerated");				
				
				// The entry text combines the event time (or the "None" text when TimeGenerated is
				// missing) with the source name, and is then cut to its first 31 characters, so a
				// 40-character entry keeps only 31.
				string timestamp=null;
				if (date!=null)
				{
					DateTime dt=this.WMIDateStringToDateTimeAdjusted(date,false);
					timestamp=string.Format(GetLocalString("Log Entry"),dt,GetProperty(logEvent,"SourceName"));
				}
				else
				{
					timestamp=string.Format(GetLocalString("Log Entry"),GetLocalString("None"),GetProperty(logEvent,"SourceName"));
				}
				
				// shorten the timestamp if needed
				if (timestamp.Length>31) timestamp=timestamp.Substring(0,31);
				
				String recnum=null;
				// The item links to DisplayEvent with this log and record number; an event without
				// a readable RecordNumber links back to the service home page instead.
				if (GetProperty(logEvent,"RecordNumber")!=null) recnum= CreateUrl(new MobileAdminCommand(DisplayEvent),"log",log,"rec",GetProperty(logEvent,"RecordNumber"));
				else recnum=this.ServiceHomePage;
				
				// The enumerator stays open after this break so the peek below can read the first
				// event of the next page.
				if (!events.AddItem(timestamp,recnum,GetImageUrl(type))) break;

			}
			
			

			// nothing to display
			if (events.Empty)
			{		
				XmlForm serviceError=new XmlForm(String.Format(GetLocalString("Log Title"),log,ServerName));
				serviceError.AddLabel(GetLocalString("No Events"));
				serviceError.AddLink(GetLocalString("Back"),ServiceHomePage,"cancel");
				// The enumerator and the collection are disposed on this early return as well as
				// on the normal path.
				enumerator.Dispose();
				logSet.Dispose();
				return serviceError;
			}
			
			
			
			// The loop stops once AddItem reports the page full, after adding the item, so the
			// next event is the first of the next page; its record number becomes the start of
			// that page. If the loop ran out instead, this returns false and no next page is offered.
			if (enumerator.MoveNext())
			{
				ManagementObject logEvent=(ManagementObject) enumerator.Current;
				if (GetProperty(logEvent,"RecordNumber")!=null) events.NextStart=	GetProperty(logEvent,"RecordNumber");
			}
			enumerator.Dispose();
			logSet.Dispose();
			
			// Unlike the home page form, this one targets ClearEventLog for this log directly.
			events.AddPost(GetLocalString("Clear Events"),CreateUrl(new MobileAdminCommand(ClearEventLog),"log",log),"command=clear",GetLocalString("Clear Events Confirm"),null,GetLocalString("Clearing Event Log"));
			events.AddLink(GetLocalString("Back"),ServiceHomePage,"cancel");
			
			return events;
		}


		/// <summary>
		/// Clears the log named in the "log" query value by calling the ClearEventLog method of
		/// Win32_NTEventlogFile, writes an audit entry on success, and returns a popup that also
		/// clears the cached listing of that log.
		/// </summary>
		private MobileAdminDocument ClearEventLog()
		{
			String logName=this.Request.QueryString["log"];
			GetServerScope().Options.EnablePrivileges=true;
			// The name is escaped so that a quote or backslash in it stays inside the WQL string
			// literal.
			ManagementObject log=GetManagementObject("select * from Win32_NTEventlogFile where LogFileName='"+EscapeWql(logName)+"'");
			
			try
			{
				// An empty log is treated as already cleared without invoking the method, so the
				// audit entry and confirmation still appear. Any nonzero result counts as a
				// failure.
				// NumberOfRecords is a uint64 in WMI.
				uint error = Convert.ToUInt64(log["NumberOfRecords"]) == 0 ? 0 : (uint) log.InvokeMethod("ClearEventLog", null);
						
				if (error==0)
				{
					LogAudit("Cleared event log: "+logName);
					XmlPopup confirm=new XmlPopup(string.Format(GetLocalString("Cleared Log"),logName));
					confirm.AddClearCache(CreateUrl(new MobileAdminCommand(DisplayLog),"log",logName));
					return confirm;
				}
				else
				{
					// clear failed
					String reason="";
					// Result 8 selects the permission message, and every other nonzero result
					// selects the general one.
					if (error==8) reason=GetLocalString("Clear Log Permission Error");
					else reason=GetLocalString("Clear Log General Error");
					return new XmlPopup(GetLocalString("Clear Log Error", logName, reason));
				}
			}
			catch (NullReferenceException)
			{
				// A NullReferenceException raised in the block above, such as from indexing a log
				// object the query did not return, ends in the "Log Empty" popup linking to the
				// home page.
				return new XmlPopup(String.Format(GetLocalString("Log Empty"),logName),ServiceHomePage);
			}
			
			
		}
		/// <summary>
		/// Doubles each backslash, then backslash-escapes each single quote, so a'b\c becomes
		/// a\'b\\c; the backslashes go first, because the reverse order would double the backslash
		/// added before each quote. A null name yields null, which string concatenation turns into
		/// an empty literal.
		/// </summary>
		private static string EscapeWql(string value)
		{
			if (value == null) return null;
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
		/// <summary>
		/// Returns a property as text, or null when the object is null, the value is null, or
		/// reading it raises ManagementException, as for a property the class lacks; callers test
		/// for null instead of catching.
		/// </summary>
		private string GetProperty(ManagementObject obj, string key)
		{
			if (obj == null) return null;

			try
			{
				object val = obj[key];
				if (val != null) return val.ToString();
				else return null;
			}
			catch (ManagementException)
			{
				return null;
			}
		}
		/// <summary>
		/// Displays a specific event from the event log
		/// </summary>
		/// <returns></returns>
		protected MobileAdminDocument DisplayEvent()
		{
			String log=this.Request.QueryString["log"];
			String rec=this.Request.QueryString["rec"];
			GetServerScope().Options.EnablePrivileges=true;
			
			ManagementObject logEvent=null;
			long recNumber;
			// The record number must parse as a long before any query runs; a missing or
			// non-numeric rec, or a query that returns no event, leads to the 404 and the "Event
			// Not Found" popup.
			if (rec!=null && long.TryParse(rec,out recNumber)) logEvent=GetManagementObject("select * from Win32_NTLogEvent where LogFile = '" + EscapeWql(log) + "' AND RecordNumber = " + recNumber);
			if (logEvent==null) 
			{
				Response.StatusCode=404;
				return new XmlPopup(GetLocalString("Event Not Found"));
			}

			byte type=GetEventType(logEvent);
			
			XmlForm viewer=new XmlForm(GetLocalString("Event Properties"),GetImageUrl(type));
			if (GetProperty(logEvent,"TimeGenerated")!=null) 
			{
				DateTime date=this.WMIDateStringToDateTimeAdjusted(GetProperty(logEvent,"TimeGenerated"),false);
				viewer.AddLabel(GetLocalString("Date"),date.ToString("d"));
				viewer.AddLabel(GetLocalString("Time"),date.ToString("T"));
			}
			viewer.AddLabel(GetLocalString("Type"),GetTypeString(type));
			if (GetProperty(logEvent,"SourceName")!=null) viewer.AddLabel(GetLocalString("Source"),GetProperty(logEvent,"SourceName"));
			if (GetProperty(logEvent,"CategoryString")!=null) viewer.AddLabel(GetLocalString("Category"),GetProperty(logEvent,"CategoryString"));
			if (GetProperty(logEvent,"EventCode")!=null) viewer.AddLabel(GetLocalString("EventID"),GetProperty(logEvent,"EventCode"));
			
			object user=GetProperty(logEvent,"User");
			if (user==null) viewer.AddLabel(GetLocalString("User"),GetLocalString("No User"));
			else viewer.AddLabel(GetLocalString("User"),user.ToString());
				
			if (GetProperty(logEvent,"ComputerName")!=null) viewer.AddLabel(GetLocalString("Computer"),GetProperty(logEvent,"ComputerName"));		  	
			
			object description=GetProperty(logEvent,"Message");
			if (description==null) viewer.AddLabel(GetLocalString("Description"),"");
			else viewer.AddLabel(GetLocalString("Description"),description.ToString());
			
			if (rec!=null)
			{
				int recnum=Convert.ToInt32(rec);
				string next=Convert.ToString(recnum+1);
				string prev=Convert.ToString(recnum-1);
				// Next goes to the record number one lower and Previous to the one higher,
				// matching the newest-first listing; e.g. from record 120, Next opens 119 and
				// Previous opens 121. Neither neighbor is checked first, so one that does not
				// exist lands on the 404 popup.
				viewer.AddLink(GetLocalString("Next"),CreateUrl(new MobileAdminCommand(DisplayEvent),"log",log,"rec",prev));
				viewer.AddLink(GetLocalString("Previous"),CreateUrl(new MobileAdminCommand(DisplayEvent),"log",log,"rec",next));
			}
					
		        
			viewer.AddLink(GetLocalString("Back"),CreateUrl(new MobileAdminCommand(DisplayLog),"log",log),"cancel");
			
			return viewer;
		}

		
		
		/// <summary>
		/// Reads the numeric EventType. If that property is not found, it maps the exact lowercase
		/// Type text to the same codes; any other ManagementException, or text that matches no
		/// case, gives 0 (Unknown).
		/// </summary>
		private byte GetEventType(ManagementObject logEvent)
		{
			byte retval=0;			
			try
			{
				retval=(byte) logEvent["EventType"];
			}
			catch (ManagementException e)
			{
				if (e.ErrorCode != ManagementStatus.NotFound) return 0;
				//Use the string representation
				switch ((string) logEvent["Type"])
				{
					case "error":
						return (byte) EventType.Error;
					case "warning":
						return (byte) EventType.Warning;
					case "information":
						return (byte) EventType.Information;
					case "security audit success":
						return (byte) EventType.Success;
					case "security audit failure":
						return (byte) EventType.Failure;
				}
				return (byte) EventType.Unknown;
			}

			return retval;
		}
		/// <summary>
		/// Unknown and unlisted codes share the information icon.
		/// </summary>
		private static string GetImageUrl(byte typeID)
		{
			switch (typeID)
			{
				case (byte) EventType.Error:
					return "err.png";
				case (byte) EventType.Warning:
					return "warn.png";
				
				case (byte) EventType.Information:
					return "inf.png";
			
				case (byte) EventType.Success:
					return "key.png";
			
				case (byte) EventType.Failure:
					return "lock.png";
					
				default:
					return "inf.png";
					
			}
		}

		/// <summary>
		/// Success is labeled with the "Security Audit Access" string, and unlisted codes get
		/// "Unknown".
		/// </summary>
		private string GetTypeString(byte typeID)
		{
			switch (typeID)
			{
				case (byte) EventType.Error:
					return GetLocalString("Error");
				case (byte) EventType.Warning:
					return GetLocalString("Warning");
				case (byte) EventType.Information:
					return GetLocalString("Information");
				case (byte) EventType.Success:
					return GetLocalString("Security Audit Access");
				case (byte) EventType.Failure:
					return GetLocalString("Security Audit Failure");
				default:
					return GetLocalString("Unknown");
					
			}
		}
	}
}
