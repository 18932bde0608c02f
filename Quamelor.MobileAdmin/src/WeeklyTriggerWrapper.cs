/*
 * Lets a schedule that repeats every few weeks on chosen weekdays be edited through an XmlForm.
 * WriteForm adds the week interval and weekday checkboxes after the shared base fields. ReadForm
 * parses them, creates or updates the trigger, and then calls base.ReadForm to fill dates and
 * time. The static weekday set also serves as the default in MonthlyDOWTriggerWrapper.
 */
namespace Quamelor.MobileAdmin
{
	using System;
	using TaskScheduler;

	/// <summary>
	/// Summary description for WeeklyTriggerWrapper.
	/// </summary>
	internal class WeeklyTriggerWrapper : StartableTriggerWrapper
	{
		// Default for new triggers: every day
		public static DaysOfTheWeek allDays = (DaysOfTheWeek) (DaysOfTheWeek.Monday
			| DaysOfTheWeek.Tuesday | DaysOfTheWeek.Wednesday
			| DaysOfTheWeek.Thursday | DaysOfTheWeek.Friday
			| DaysOfTheWeek.Saturday | DaysOfTheWeek.Sunday);

		/// <summary>
		/// Views the shared base field as a WeeklyTrigger.
		/// </summary>
		private WeeklyTrigger weeklyTrigger
		{
			get { return (WeeklyTrigger) startableTrigger; }
			set { startableTrigger = value; }
		}
		
		public WeeklyTriggerWrapper(WeeklyTrigger trigger) : base(trigger) {}
		
		#region Properties
		public override string Description
		{
			get
			{
				if (weeklyTrigger != null)
					return String.Format(GetLocalString("Weekly Description"), StartTime);
				return GetLocalString("New Weekly");
			}
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			base.WriteForm(form);
			// A new trigger defaults to every week on all seven days.
			short weeks = 1;
			DaysOfTheWeek days = allDays;
			if (weeklyTrigger != null)
			{
				weeks = weeklyTrigger.WeeksInterval;
				days = weeklyTrigger.WeekDays;
			}
			form.AddNumeric(GetLocalString("Weeks Between Starts"), weeks, true);
			form.AddLabel(GetLocalString("On Days"));
			WriteDaysOfWeekToForm(form, days);
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// The interval must lie between 1 and Int16.MaxValue.
			short weeks = ReadShort(form[GetLocalString("Weeks Between Starts")], 1, Int16.MaxValue, String.Format(GetLocalString("Interval Error"), 1, Int16.MaxValue));
			DaysOfTheWeek days = ReadDaysOfTheWeekFromForm(form);
			if (weeklyTrigger == null)
				weeklyTrigger = new WeeklyTrigger(0, 0, days, weeks);
			else
			{
				// Only an existing trigger is updated in place; a new one gets its hour and minute
				// later from base.ReadForm.
				weeklyTrigger.WeeksInterval = weeks;
				weeklyTrigger.WeekDays = days;
			}
			// Comes last because the base class only fills in a trigger that already exists.
			base.ReadForm(form);
		}
	}
}
