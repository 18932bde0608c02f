using System;
using System.Management;
using Quamelor.MobileAdmin;

namespace Quamelor.MobileAdmin {
	/// <summary>
	/// TaskSchedulerPage allows an administrator to view and modify the
	/// TaskScheduler service on a remote machine.
	/// </summary>
	public class TaskSchedulerPage : WMIPage {

		// Used in TriggerWrapper because it doesn't extend PageBase
		public string WrapperGetLocalString(string key) {
			// Exposes the page's localized strings to TriggerWrapper, which holds a
			// TaskSchedulerPage reference but is not itself a page.
			return GetLocalString(key);
		}

		/// <summary>
		/// Displays an XML form for a given task.
		/// </summary>
		/// <param name="task">The scheduled task to display.</param>
		private void DisplayTask(TaskScheduler.Task task) {

			// Create the form.
			XmlForm form = new XmlForm("Scheduled Task '" + 
				task.Name + "'");

			// Add the fields.
			form.AddTextfield(GetLocalString("Run"), 
				task.ApplicationName, false);
			form.AddTextfield(GetLocalString("Start In"), 
				task.WorkingDirectory, false);
			form.AddTextfield(GetLocalString("Comments"), 
				task.Comment, false);
			form.AddCheckbox(GetLocalString("Enabled"), 
				(task.Flags & TaskScheduler.TaskFlags.Disable) == 0);
			// Reading AccountName can throw a COMException, for example when no account has been
			// set yet; the form then shows the connecting user, and a save with that value stores
			// the connecting user's credentials.
			string strAccountName = null;
			try {
				strAccountName = task.AccountName;
			} catch (System.Runtime.InteropServices.COMException) {
				strAccountName = ConnectAsUsername;
			}
			form.AddTextfield(GetLocalString("Run As"), 
				strAccountName, false);

			// Add the cancel link and the save button.
			form.AddLink(GetLocalString("Schedule"), ServiceHomePage + 
				"&command=sched&task=" + UrlEncode(task.Name));
			form.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			form.AddSubmit(GetLocalString("Save"));

			// Render the form.
			Response.Write(form.ToString());
		}

		/// <summary>
		/// Displays a form for setting the password for a task.
		/// </summary>
		/// <param name="task">The scheduled task for setting the password.</param>
		private void SetPassword(TaskScheduler.Task task) {
			XmlForm form = new XmlForm(string.Format(GetLocalString("Set Password Title"), task.Name));
			// The account comes from the "acct" query value that DoSaveTask puts into the popup
			// link, so this form only makes sense when reached through that redirect.
			form.AddLabel(string.Format(GetLocalString("Enter Password"), Request.QueryString["acct"]));
			// Field labels double as form keys: DoChangePassword reads Request.Form by these same
			// localized strings, so a label and its lookup must always stay in step.
			form.AddPassword(GetLocalString("Password"), "", false);
			form.AddPassword(GetLocalString("Confirm Password"), "", false);
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&task=" 
				+ UrlEncode(task.Name), "cancel");
			form.AddSubmit(GetLocalString("Save"));
			Response.Write(form);
		}

		/// <summary>
		/// Displays the triggers for a given task.
		/// </summary>
		/// <param name="task">The task to display.</param>
		private void DisplayTriggerList(TaskScheduler.Task task) {

			// Get the triggers.
			if (task.Triggers.Count == 0) { 		
				XmlForm form = new XmlForm(string.Format(GetLocalString("Schedule List Title"), task.Name));
				form.AddLabel(GetLocalString("Task Not Scheduled"));
				form.AddLink(GetLocalString("New Schedule"), ServiceHomePage + "&command=newsched&task=" 
					+ UrlEncode(task.Name));
				form.AddLink(GetLocalString("Back"), ServiceHomePage + "&task=" 
					+ UrlEncode(task.Name), "cancel");
				Response.Write(form.ToString());
			} else {
				XmlList list = new XmlList(string.Format(GetLocalString("Schedule List Title"), task.Name));
				for (int n = 0; n < task.Triggers.Count; n++) {
					TaskScheduler.Trigger trigger = task.Triggers[n];
					TriggerWrapper t = TriggerWrapper.CreateWrapper(trigger, this);
					// The trigger link carries the list position n, not an ID. DoGet and DoPost
					// index task.Triggers with it, so a trigger deleted between two requests
					// shifts every later index.
					list.AddItem(t.Description, ServiceHomePage + "&task="+ UrlEncode(task.Name) + "&t="+ n);
				}
				// The delete post sends no trigger index itself; the client presumably posts it
				// against the selected item's URL, which carries "&t=n" for DoDeleteTrigger.
				list.AddPost(GetLocalString("Delete"), null, "command=tdelete", GetLocalString("Delete Trigger Confirm"));
				list.AddLink(GetLocalString("New Schedule"), ServiceHomePage + "&command=newsched&task=" 
					+ UrlEncode(task.Name));
				list.AddLink(GetLocalString("Back"), ServiceHomePage + "&task=" 
					+ UrlEncode(task.Name), "cancel");

				// Render it.
				Response.Write(list.ToString());
			}
		}

		/// <summary>
		/// Displays the settings for a trigger.
		/// </summary>
		/// <param name="strTrigger">The trigger's index as a string.</param>
		private void DisplayTrigger(TaskScheduler.Task task, string strTrigger) {

			// Get the trigger.
			int intTrigger = int.Parse(strTrigger);
			// int.Parse throws on a missing or non-numeric "t", and an out-of-range index fails in
			// the indexer; neither is caught here, so the page errors out.
			TaskScheduler.Trigger trigger = task.Triggers[(intTrigger)];

			// Initialize the appropriate wrapper class.
            TriggerWrapper t = TriggerWrapper.CreateWrapper(trigger, this);

			// Create the form.
			XmlForm form = new XmlForm(
				t.Description);
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&command=sched&task=" 
				+ UrlEncode(task.Name), "cancel");
			// The Back link is added before WriteForm, so it comes before the trigger's own fields
			// in the form's item order.
			t.WriteForm(form);

			Response.Write(form.ToString());

		}

		/// <summary>
		/// Displays the create schedule type list.
		/// </summary>
		private void DisplayNewSchedule(TaskScheduler.Task task) {
			
			String strTask = task.Name;

			// Create the list.
			XmlList list = new XmlList(GetLocalString("Schedule Type"));
			list.AddItem(GetLocalString("Daily"), ServiceHomePage + "&create=daily&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("Weekly"), ServiceHomePage + "&create=weekly&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("Monthly Dates"), ServiceHomePage + "&create=monthly&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("Monthly Weekdays"), 
				ServiceHomePage + "&create=monthlydow&task=" + UrlEncode(strTask));
			list.AddItem(GetLocalString("Once"), ServiceHomePage + "&create=once&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("System Startup"), ServiceHomePage + "&create=startup&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("Logon"), ServiceHomePage + "&create=logon&task=" 
				+ UrlEncode(strTask));
			list.AddItem(GetLocalString("Idle"), ServiceHomePage + "&create=idle&task=" 
				+ UrlEncode(strTask));
			list.AddLink(GetLocalString("Back"), ServiceHomePage + "&command=sched&task=" 
				+ UrlEncode(strTask), "cancel");

			// Render the list.
			Response.Write(list.ToString());
		}

		/// <summary>
		/// Renders a list containing all the tasks on the system.
		/// </summary>
		/// <param name="tasks">The ITaskScheduler to inspect.</param>
		private void DisplayTaskList(TaskScheduler.ScheduledTasks tasks) {
		
			// Create the XmlList.
			string[] arrTasks = tasks.GetTaskNames();
			XmlList list = new XmlList(string.Format(GetLocalString("Title"), ServerName));

			// The flag starts true and is cleared on the first name, so it ends up true only when
			// GetTaskNames returned nothing; that case shows the "No Tasks" form.
			bool foundTask = true;
			// Iterate over the tasks.
			foreach (String task in arrTasks) {
				foundTask = false;
				// Task names are file names ending in ".job"; dropping the last four characters
				// shows "Backup.job" as "Backup". Any name shorter than four characters would
				// throw here.
				list.AddItem(task.Substring(0, task.Length-4),
					ServiceHomePage + "&task=" + UrlEncode(task));
			}
			if (!foundTask) {
				// these commands are the same for everything, only onscreen items need to change
				list.AddPost(GetLocalString("Run Command"), null, "command=run", GetLocalString("Run Now Confirm"));
				list.AddLink(GetLocalString("New Task"), ServiceHomePage + "&command=new");
				list.AddPost(GetLocalString("Delete"), null, "command=delete", GetLocalString("Delete Task Confirm"));
				list.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");

				// Render the list.
				Response.Write(list.ToString());
			} else {
				XmlForm form = new XmlForm(string.Format(GetLocalString("Title"), ServerName));
				form.AddLabel(GetLocalString("No Tasks"));
				form.AddLink(GetLocalString("New Task"), ServiceHomePage + "&command=new");
				form.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");

				// Render it instead.
				Response.Write(form.ToString());

			}
		}

		/// <summary>
		/// Displays the page for a new schedule of a given type.
		/// </summary>
		/// <param name="strCreate">The specific creation type.</param>
		private void DisplayCreateTrigger(string strCreate, string strTask) {
			
			// Create the wrapper for the type.
            TriggerWrapper t = TriggerWrapper.CreateWrapper(strCreate, this);

			// Create the form.
			XmlForm form = new XmlForm(t.Description);
			form.AddLink(GetLocalString("Back"), ServiceHomePage + "&task=" + UrlEncode(strTask) + "&command=newsched", "cancel");
			t.WriteForm(form);
			Response.Write(form);
		}

		/// <summary>
		/// Displays the as-yet non-existant task creation dialog.
		/// </summary>
		private void DisplayCreateTask() {
			// Create the form.
			XmlForm form = new XmlForm(GetLocalString("Create Task Title"));
			form.AddTextfield(GetLocalString("Name"), "", true);
			form.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			form.AddSubmit(GetLocalString("Save"));

			// Render it.
			Response.Write(form.ToString());
		}

		/// <summary>
		/// GET Handler for TaskSchedulerPage.
		/// </summary>
		/// <param name="oSender">The origin of the HTTP request.</param>
		/// <param name="oEvent">Details of the HTTP request.</param>
		public override void DoGet(object oSender, EventArgs oEvent) {

			// Determine requested action.
			string strTask = Request.QueryString["task"];
			string strTrigger = Request.QueryString["t"];
			string strSched = Request.QueryString["sched"];
			string strCommand = Request.QueryString["command"];
			string strCreate = Request.QueryString["create"];

			// Set before any output so that every branch, including the popups, is served as XML.
			Response.ContentType = "text/xml";

			try {
				// Open the scheduled tasks.
				TaskScheduler.ScheduledTasks tasks = new TaskScheduler.ScheduledTasks("\\\\" + ServerName);

				TaskScheduler.Task task = null;
				// No task specified, so display a list of tasks.
				if (strTask != null) {
					task = tasks.OpenTask(strTask);
					// A null from OpenTask is reported as permission denied rather than not found,
					// and the ".job" suffix is dropped from the shown name only when it is
					// present.
					if (task == null) {
						Response.StatusCode = 400;
						string taskName;
						if (strTask.EndsWith(".job")) {
							taskName = strTask.Substring(0, strTask.Length - 4);
						} else {
							taskName = strTask;
						}
						XmlPopup popup = new XmlPopup(
							string.Format(GetLocalString("Permission Denied"), taskName));
						Response.Write(popup.ToString());
					} else if (strCommand != null) {
						// An unrecognised command writes nothing, leaving an empty XML response.
						if (strCommand.Equals("newsched")) {
							DisplayNewSchedule(task);
						} else if (strCommand.Equals("sched")) {
							DisplayTriggerList(task);
						} else if (strCommand.Equals("pw")) {
							SetPassword(task);
						}
					} else if (strTrigger != null) {
						DisplayTrigger(task, strTrigger);
					} else if (strCreate != null) {
						// The raw task name is passed in, so the Back link rebuilds the same task
						// URL.
						DisplayCreateTrigger(strCreate, strTask);
					} else {
						DisplayTask(task);
					}
				} else if (strCommand != null) {
					if (strCommand.Equals("new")) {
						DisplayCreateTask();
					}
				} else {
					DisplayTaskList(tasks);
				}
			} catch (System.UnauthorizedAccessException) {
				XmlPopup popup = new XmlPopup(GetLocalString("Access Denied"), ServerHomePage);
				popup.WriteResponse(Response);
				Response.StatusCode = 400;
			}
		}

		/// <summary>
		/// Utility function that determines if a task is run immediately and signals this run.
		/// </summary>
		/// <param name="strTask">The task's name</param>
		/// <param name="task">The ITask object that represents this task</param>
		/// <param name="tasks">The ITaskScheduler containing the task</param>
		private void DoRun(string strTask, TaskScheduler.Task task, TaskScheduler.ScheduledTasks tasks) {
			// Run the task.
			try {
				task.Run();
				// The task is reopened after Run, presumably to read state as it is after the run;
				// exitCode itself is not used.
				task = tasks.OpenTask(strTask);
				int exitCode = task.ExitCode;
				LogAudit("Task Run: " + strTask);
				XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Run Success"), task.Name));
				popup.WriteResponse(Response);
			} catch (Exception e) {
				string message = e.Message;
				// Rewords the scheduler's account error so that it points at the run-as user's
				// domain rather than the server's.
				if (message.StartsWith("The specified domain"))
					message = message.Replace("specified domain", "domain of the specified user account");
				Response.StatusCode = 400;
				XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Run Failure"),
					message));
				popup.WriteResponse(Response);
			}
		}
		
		/// <summary>
		/// Utility function that deletes a task identified by an ITask interface.
		/// </summary>
		/// <param name="strTask">The name of the task to be deleted</param>
		/// <param name="task">The ITask object representing the to be deleted task</param>
		/// <param name="tasks">The ITaskScheduler containing the to be deleted task</param>
		private void DoDelete(string strTask, TaskScheduler.Task task, TaskScheduler.ScheduledTasks tasks) {
			// Delete the task.
			string strTaskName = task.Name;
			tasks.DeleteTask(strTask);
			LogAudit("Deleted Task: " + strTask);
			XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Task Deleted"), 
				strTaskName), ServiceHomePage);
			popup.AddClearCache(ServiceHomePage);
			popup.WriteResponse(Response);
		}

		private void DoDeleteTrigger(string strTrigger, string strTask, TaskScheduler.Task task) {
			// The index removed is the position in the trigger list the client was shown; Save
			// must follow, or the removal is not persisted.
			int intTrigger = int.Parse(strTrigger);
			task.Triggers.RemoveAt(intTrigger);
			task.Save();
			LogAudit("Deleted Schedule: " + strTask + " " + strTrigger);
			XmlPopup popup = new XmlPopup(
				GetLocalString("Schedule Deleted"), 
				ServiceHomePage + "&command=sched&task=" + UrlEncode(strTask));
			popup.AddClearCache(ServiceHomePage + "&command=sched&task=" + UrlEncode(strTask));
			popup.WriteResponse(Response);
		}

		private void DoChangePassword(string strTask, TaskScheduler.Task task) {
			string password = Request.Form[GetLocalString("Password")];
			// password is null when the field is missing, so Equals would throw; a mismatch leaves
			// the task unchanged.
			if (password.Equals(Request.Form[GetLocalString("Confirm Password")])) {
				task.SetAccountInformation(Request.QueryString["acct"], password);
				XmlPopup popup;
				try {
					// SetAccountInformation is only validated on Save, which throws a COMException
					// for an account the server cannot resolve.
					task.Save();
					LogAudit("Changed Password: " + strTask);
					popup = new XmlPopup(string.Format(GetLocalString("Task Saved"), task.Name), 
						ServiceHomePage + "&task=" + UrlEncode(strTask));
				} catch (System.Runtime.InteropServices.COMException) {
					popup = new XmlPopup(GetLocalString("Unknown Account"), 
						ServiceHomePage + "&task=" + UrlEncode(strTask));
				}
				// Clears both the password form and the task form from the client cache, so
				// neither shows stale data.
				popup.AddClearCache(ServiceHomePage + "&command=pw&task=" + UrlEncode(strTask) + "&acct=" + UrlEncode(Request.QueryString["acct"]));
				popup.AddClearCache(ServiceHomePage + "&task=" + UrlEncode(strTask));
				popup.WriteResponse(Response);
			} else {
				XmlPopup popup = new XmlPopup(GetLocalString("Password Match Failure"));
				Response.Write(popup.ToString());
			}
		}

		private void DoSaveTrigger(string strTrigger, string strTask, TaskScheduler.Task task) {

			// Fetch the form data.
			int intTrigger = int.Parse(strTrigger);
			TaskScheduler.Trigger trigger = task.Triggers[(intTrigger)];
			TriggerWrapper t = TriggerWrapper.CreateWrapper(trigger, this);

			try {
				// Modify the trigger data.
				t.ReadForm(Request.Form);
				task.Save();
				LogAudit("Saved Schedule: " + strTask + " " + strTrigger);
				XmlPopup popup = new XmlPopup(GetLocalString("Schedule Saved"));
				popup.AddClearCache(ServiceHomePage + "&task=" + UrlEncode(strTask) + "&t=" + intTrigger);
				popup.AddClearCache(ServiceHomePage + "&command=sched&task=" + UrlEncode(strTask));
				popup.WriteResponse(Response);
			} catch (Exception e) {
				XmlPopup popup = new XmlPopup(e.Message);
				popup.WriteResponse(Response);
			}
		}

		private void DoCreateTrigger(string strCreate, string strTask, TaskScheduler.Task task) {
			// Create the initial trigger data.
			TriggerWrapper t = TriggerWrapper.CreateWrapper(strCreate, this);

			try {
				// Alter the trigger data.
				t.ReadForm(Request.Form);

				// The wrapper built from a type name has no trigger until ReadForm runs, so the
				// trigger must be read before it is added.
				task.Triggers.Add(t.Trigger);
				task.Save();
				LogAudit("Created Schedule for: " + strTask);

				// Redirect back.
				XmlPopup popup = new XmlPopup(GetLocalString("Schedule Created"), 
					ServiceHomePage + "&command=sched&task="
					+ UrlEncode(strTask));
				popup.AddClearCache(ServiceHomePage + "&command=sched&task=" + UrlEncode(strTask));
				// strCreate is not URL-encoded here, unlike the task name, so the cleared URL
				// matches the links from DisplayNewSchedule only for the fixed type keys.
				popup.AddClearCache(ServiceHomePage + "&create=" + strCreate + "&task=" + UrlEncode(strTask));
				Response.Write(popup.ToString());
			} catch (ArgumentException e) {
				// Display an error.
				XmlPopup popup = new XmlPopup(e.Message,
					ServiceHomePage + "&task=" + UrlEncode(strTask) + "&create=" + strCreate);
				Response.Write(popup.ToString());
			}
		}

		private void DoSaveTask(string strTask, TaskScheduler.Task task) {
			task.ApplicationName = Request.Form[GetLocalString("Run")];
			task.Comment = Request.Form[GetLocalString("Comments")];
			task.WorkingDirectory = Request.Form[GetLocalString("Start In")];
			// The checkbox value is compared with "true"; if the field is absent, Equals on null
			// throws.
			if (Request.Form[GetLocalString("Enabled")].Equals("true")) {
				// Turn off the disabled flag.
				if ((task.Flags & TaskScheduler.TaskFlags.Disable) != 0) {
					// XOR clears the bit only because the check above guarantees it is set; an
					// unguarded XOR would re-disable an enabled task.
					task.Flags = task.Flags ^ TaskScheduler.TaskFlags.Disable;
				}
			} else {
				// Disable the task.
				task.Flags = task.Flags | TaskScheduler.TaskFlags.Disable;
			}

			string strAccount;
			try {
				strAccount = Request.Form[GetLocalString("Run As")];
				string strOldAccount = task.AccountName;
				// Choosing the connecting user reuses its known password. Any other new account
				// needs a password, so the rest of the edits are saved and the client is sent to
				// the "pw" form.
				if (strAccount.Equals(ConnectAsUsername)) {
					task.SetAccountInformation(ConnectAsUsername, ConnectAsPassword);
				} else if (!strAccount.Equals(task.AccountName)) {
					XmlPopup popup = new XmlPopup(
						string.Format(GetLocalString("Password Required"), strAccount),
						ServiceHomePage + "&command=pw&task=" + UrlEncode(strTask) + "&acct=" + UrlEncode(strAccount));
					popup.AddClearCache(ServiceHomePage + "&task=" + UrlEncode(strTask));
					popup.WriteResponse(Response);
					task.Save();
					return;
				}
			} catch (System.Runtime.InteropServices.COMException) {
				task.SetAccountInformation(ConnectAsUsername, ConnectAsPassword);
			}
			LogAudit("Edited Task: " + strTask);

			task.Save();

			// Redirect back to the list.
			XmlPopup popup1 = new XmlPopup(string.Format(GetLocalString("Task Saved"), task.Name));
			popup1.AddClearCache(ServiceHomePage + "&task=" + UrlEncode(strTask));
			Response.Write(popup1.ToString());
		}

		/// <summary>
		/// Process the request to create a new task.
		/// </summary>
		/// <param name="tasks">The TaskScheduler interface that can be used to create a new job.</param>
		private void DoCreateTask(TaskScheduler.ScheduledTasks tasks) {
			try {
				// Create the new task.
				TaskScheduler.Task newTask = tasks.CreateTask(Request.Form[GetLocalString("Name")]);
				// New tasks run as the connecting user until they are changed; Save must follow
				// for the task to exist on disk.
				newTask.SetAccountInformation(ConnectAsUsername, ConnectAsPassword);
				newTask.Save();
				LogAudit("Created Task: " + Request.Form[GetLocalString("Name")]);

				// Redirect back.
				XmlPopup popup = new XmlPopup(
					string.Format(GetLocalString("Task Created"), 
					Request.Form[GetLocalString("Name")]),
					ServiceHomePage + "&task=" + 
					UrlEncode(Request.Form[GetLocalString("Name")]));
				popup.AddClearCache(ServiceHomePage);
				Response.Write(popup.ToString());
			} catch (ArgumentException) {
				// Display an error.
				XmlPopup popup = new XmlPopup(
					string.Format(GetLocalString("Task Name Exists"),
					Request.Form[GetLocalString("Name")]),
					ServiceHomePage);
				Response.Write(popup.ToString());
			}
		}

		/// <summary>
		/// POST Handler for TaskSchedulerPage.
		/// </summary>
		/// <param name="oSender">The origin of the HTTP request.</param>
		/// <param name="oEvent">Details of the HTTP request.</param>
		public override void DoPost(object oSender, EventArgs oEvent) {

			// Determine requested action.
			string strTask = Request.QueryString["task"];
			// The action verb comes from the form body for run and delete, but from the query
			// string for "pw" and "new"; the two sources are checked separately.
			string strPostCommand = Request.Form["command"];
			string strGetCommand = Request.QueryString["command"];
			string strTrigger = Request.QueryString["t"];
			string strCreate = Request.QueryString["create"];

			Response.ContentType = "text/xml";
			TaskScheduler.ScheduledTasks tasks = new TaskScheduler.ScheduledTasks("\\\\" + ServerName);

			TaskScheduler.Task task = null;
			if (strTask != null) {
				task = tasks.OpenTask(strTask);
				if (task == null) {
					Response.StatusCode = 400;
					XmlPopup popup = new XmlPopup(string.Format(GetLocalString("Permission Denied"),
						strTask.EndsWith(".job") ? strTask.Substring(0, strTask.Length - 4) : strTask));
					Response.Write(popup.ToString());
					return;
				}
				if (strPostCommand != null) {
					if (strPostCommand.Equals("run")) {
						DoRun(strTask, task, tasks);
						return;
					} else if (strPostCommand.Equals("delete")) {
						DoDelete(strTask, task, tasks);
						return;
					} else if (strPostCommand.Equals("tdelete")) {
						DoDeleteTrigger(strTrigger, strTask, task);
						return;
					}
				} else if (strGetCommand != null) {
					if (strGetCommand.Equals("pw")) {
						DoChangePassword(strTask, task);
						return;
					}
				} else {
					// A POST with neither a command nor a create type saves the trigger when "t"
					// is present, and otherwise saves the task itself.
					if (strTrigger != null) {
						DoSaveTrigger(strTrigger, strTask, task);
						return;
					} else if (strCreate != null) {
						DoCreateTrigger(strCreate, strTask, task);
						return;
					} else {
						DoSaveTask(strTask, task);
						return;
					}
				}
			} else if (strGetCommand != null && strGetCommand.Equals("new")) {
				DoCreateTask(tasks);
			}
		}

        public DateTime GetServerDateTime()
        {
            ManagementObject obj = GetManagementObject("Win32_OperatingSystem");
            // LocalDateTime is a WMI DMTF datetime string, converted by the base page helper.
            return WMIDateStringToDateTime(obj["LocalDateTime"].ToString());
        }
	}
}
