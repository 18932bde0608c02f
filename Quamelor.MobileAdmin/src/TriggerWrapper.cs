using System.Collections.Specialized;

namespace Quamelor.MobileAdmin {
	/// <summary>
	/// Wrapper class for trigger classes to deal with form <-> trigger
	/// conversions.
	/// </summary>
	internal abstract class TriggerWrapper {

		#region Protected Attributes

		protected TaskSchedulerPage scheduler = null;

		#endregion

		#region Public Properties

		public abstract string Description {
			get;
		}

		/// <summary>
		/// For wrappers made from a type name this is only meaningful after ReadForm.
		/// </summary>
		public abstract TaskScheduler.Trigger Trigger {
			get;
		}

		#endregion
		
		#region Public Methods

		/// <summary>
		/// Creates the appropriate wrapper for the given trigger.
		/// </summary>
		/// <param name="trigger">The trigger to wrap.</param>
		/// <returns>A wrapper object for the trigger.</returns>
		public static TriggerWrapper CreateWrapper(TaskScheduler.Trigger trigger, TaskSchedulerPage taskScheduler) {
			TriggerWrapper wrapper = null;
			if (trigger is TaskScheduler.DailyTrigger) {
				wrapper = new DailyTriggerWrapper((TaskScheduler.DailyTrigger) trigger);
			} else if (trigger is TaskScheduler.MonthlyTrigger) {
				wrapper = new MonthlyTriggerWrapper((TaskScheduler.MonthlyTrigger) trigger);
			} else if (trigger is TaskScheduler.MonthlyDOWTrigger) {
				wrapper = new MonthlyDOWTriggerWrapper((TaskScheduler.MonthlyDOWTrigger) trigger);
			} else if (trigger is TaskScheduler.OnIdleTrigger) {
				wrapper = new OnIdleTriggerWrapper((TaskScheduler.OnIdleTrigger) trigger);
			} else if (trigger is TaskScheduler.OnLogonTrigger) {
				wrapper = new OnLogonTriggerWrapper((TaskScheduler.OnLogonTrigger) trigger);
			} else if (trigger is TaskScheduler.OnSystemStartTrigger) {
				wrapper = new OnSystemStartTriggerWrapper((TaskScheduler.OnSystemStartTrigger) trigger);
			}  else if (trigger is TaskScheduler.RunOnceTrigger) {
				wrapper = new RunOnceTriggerWrapper((TaskScheduler.RunOnceTrigger) trigger);
			} else if (trigger is TaskScheduler.WeeklyTrigger) {
				wrapper = new WeeklyTriggerWrapper((TaskScheduler.WeeklyTrigger) trigger);
			}
			if (wrapper != null) {
				// scheduler is set only for a non-null wrapper, since GetLocalString relies on it.
				wrapper.scheduler = taskScheduler;
			}
			return wrapper;
		}

		/// <summary>
		/// Creates the appropriate wrapper for a given trigger name.
		/// </summary>
		/// <param name="type">The name of the desired trigger type.</param>
		/// <returns>A new wrapper of the given trigger type.</returns>
		public static TriggerWrapper CreateWrapper(string type, TaskSchedulerPage taskScheduler) {
			TriggerWrapper wrapper = null;
			switch (type) {
				case "daily":
					// A null trigger means a new trigger, built later by ReadForm from the posted
					// fields.
					wrapper = new DailyTriggerWrapper(null);
					break;
				case "weekly":
					wrapper = new WeeklyTriggerWrapper(null);
					break;
				case "monthly":
					wrapper = new MonthlyTriggerWrapper(null);
					break;
				case "monthlydow":
					wrapper = new MonthlyDOWTriggerWrapper(null);
					break;
				case "once":
					wrapper = new RunOnceTriggerWrapper(null);
					break;
				case "startup":
					wrapper = new OnSystemStartTriggerWrapper(null);
					break;
				case "logon":
					wrapper = new OnLogonTriggerWrapper(null);
					break;
				case "idle":
					wrapper = new OnIdleTriggerWrapper(null);
					break;
				// Unknown type keys return null; DisplayCreateTrigger and DoCreateTrigger then
				// fail when they use the wrapper.
				default:
					wrapper = null;
					break;
			}
			if (wrapper != null) {
				wrapper.scheduler = taskScheduler;
			}
			return wrapper;
		}

		public string GetLocalString(string key) {
			// Throws if the wrapper was built without going through CreateWrapper, because
			// scheduler is then null.
			return scheduler.WrapperGetLocalString(key);
		}

		/// <summary>
		/// Adds the appropriate fields to the given XML form.
		/// </summary>
		/// <param name="form">The XML form to populate.</param>
		public abstract void WriteForm(XmlForm form);
		
		/// <summary>
		/// Reads the data from a collection of form variables and places it in
		/// the appropriate wrapped fields.
		/// </summary>
		/// <param name="form">The form variable collection.</param>
		public abstract void ReadForm(NameValueCollection form);
		
		#endregion
	}
}
