/*
 * Lets a single, one-time run be edited through an XmlForm. It overrides both form methods
 * completely and calls neither base version, so it shows one date and a 12-hour time with no end
 * date. ReadForm creates the RunOnceTrigger itself and sets its hour and minute directly.
 */
namespace Quamelor.MobileAdmin
{
	using System;
	using TaskScheduler;

	/// <summary>
	/// Summary description for RunOnceTriggerWrapper.
	/// </summary>
	internal class RunOnceTriggerWrapper : StartableTriggerWrapper
	{
		public RunOnceTriggerWrapper(RunOnceTrigger trigger) : base(trigger) {}
		
		#region Properties
		public override string Description
		{
			get
			{
				// Formats both the start time and the run date into the localized text.
				if (startableTrigger != null)
					return String.Format(GetLocalString("Run Once"), StartTime, startableTrigger.BeginDate);
				return GetLocalString("New Run Once");
			}
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			// Get the stuff to display.  There's special behavior for the new triggers.
			DateTime dateTime;
			short hour, minute;
			// A new trigger is pre-filled with the server's current date and time.
			if (startableTrigger == null)
			{   // New trigger
				dateTime = scheduler.GetServerDateTime();
				hour = (short) dateTime.Hour;
				minute = (short) dateTime.Minute;
			}
			else
			{   // Existing trigger
				dateTime = startableTrigger.BeginDate; 
				hour = startableTrigger.StartHour;
				minute = startableTrigger.StartMinute;
			}
				
			form.AddLabel(GetLocalString("Run On"));
			form.AddNumeric(GetLocalString("Year"), dateTime.Year, true);
			form.AddNumeric(GetLocalString("Month"), dateTime.Month, true);
			form.AddNumeric(GetLocalString("Day"), dateTime.Day, true);
			// Converts to 12-hour form: 15 becomes 3 with PM ticked, 12 becomes 0 with PM ticked,
			// and 0 stays 0 without PM.
			bool pm = hour >= 12;
			if (pm)
				hour -= 12;
			form.AddNumeric(GetLocalString("Hour"), hour, true);
			form.AddNumeric(GetLocalString("Minute"), minute, true);
			form.AddCheckbox(scheduler.CurrentCulture.DateTimeFormat.PMDesignator, pm);
			form.AddSubmit(GetLocalString("Save"));
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// GetDateTime returns midnight of the chosen day; the hour and minute are stored
			// separately.
			DateTime dateTime = GetDateTime(form[GetLocalString("Year")], form[GetLocalString("Month")], form[GetLocalString("Day")]);
			// The hour is read in 12-hour form, 0 to 11, and the PM checkbox decides the half of
			// the day.
			short hour = ReadShort(form[GetLocalString("Hour")], 0, 11, String.Format(GetLocalString("Hour Range Error"), 0, 11));
			short minute = ReadShort(form[GetLocalString("Minute")], 0, 59, String.Format(GetLocalString("Minute Range Error"), 0, 59));

			// Update the trigger
			if (startableTrigger == null)
				startableTrigger = new RunOnceTrigger(dateTime);
			else
				startableTrigger.BeginDate = dateTime;
			// The PM checkbox key is the culture's PM designator, the same key WriteForm used. For
			// example, 3 with PM becomes 15.
			if (form[scheduler.CurrentCulture.DateTimeFormat.PMDesignator].Equals("true"))
				hour += 12;
			startableTrigger.StartHour = hour;
			startableTrigger.StartMinute = minute;
		}
	}
}
