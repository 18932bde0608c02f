/*
 * Lets a schedule that runs on chosen weekdays of a chosen week in chosen months be edited through
 * an XmlForm. WriteForm adds weekday checkboxes, a week number and month checkboxes after the
 * shared fields from the base class. ReadForm parses those fields, creates or updates the trigger,
 * and then calls base.ReadForm last. The base method only fills dates and time once a trigger
 * exists.
 */
namespace Quamelor.MobileAdmin
{
	using System;
	using TaskScheduler;

	/// <summary>
	/// Summary description for MonthlyDowTriggerWrapper.
	/// </summary>
	internal class MonthlyDOWTriggerWrapper : StartableTriggerWrapper
	{
		private MonthlyDOWTrigger monthlyDOWTrigger
		{
			get { return (MonthlyDOWTrigger) startableTrigger; }
			set { startableTrigger = value; }
		}
		
		public MonthlyDOWTriggerWrapper(MonthlyDOWTrigger trigger) : base(trigger) {}
		
		#region Properties
		public override string Description
		{
			get
			{
				if (monthlyDOWTrigger != null)
					return String.Format(GetLocalString("On Some Weekdays"), StartTime);
				return GetLocalString("New Monthly");
			}
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			base.WriteForm(form);
			// A new trigger defaults to every weekday, the first week and every month.
			DaysOfTheWeek days = WeeklyTriggerWrapper.allDays;
			short ordinal = 1;	// First
			MonthsOfTheYear months = MonthlyTriggerWrapper.allMonths;
			if (monthlyDOWTrigger != null)
			{
				days = monthlyDOWTrigger.WeekDays;
				// The stored week value is shown directly as the number in the Week field.
				ordinal = monthlyDOWTrigger.WhichWeeks;
				months = monthlyDOWTrigger.Months;
			}
			form.AddLabel(GetLocalString("Start On Days"));
			WriteDaysOfWeekToForm(form, days);
			form.AddLabel(GetLocalString("Of Week"));
			form.AddNumeric(GetLocalString("Week"), ordinal, true);
			form.AddLabel(GetLocalString("Of Months"));
			WriteMonthsToForm(form, months);
		}

		/// <summary>
		/// Maps 1 to 4 to First through Fourth. Any other value goes to Last, which is what the 5
		/// accepted by ReadForm becomes.
		/// </summary>
		WhichWeek GetWhichWeek(short whichWeek)
		{
			switch (whichWeek)
			{
				case 1:		return WhichWeek.First;
				case 2:		return WhichWeek.Second;
				case 3:		return WhichWeek.Third;
				case 4:		return WhichWeek.Fourth;
				default:		return WhichWeek.Last;
			}
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// Parse the form
			short whichWeek = ReadShort(form[GetLocalString("Week")], 1, 5, String.Format(GetLocalString("Week Interval Error"), 1, 5));
			// Each weekday and month checkbox is read by its culture-specific abbreviated name,
			// the same key WriteForm used.
			DaysOfTheWeek days = ReadDaysOfTheWeekFromForm(form);
			MonthsOfTheYear months = ReadMonthsFromForm(form);

			// Update the trigger
			if (monthlyDOWTrigger == null)
			{
				// Only a new trigger goes through GetWhichWeek. The hour and minute of 0 are
				// placeholders that base.ReadForm overwrites.
				monthlyDOWTrigger = new MonthlyDOWTrigger(0, 0, days, GetWhichWeek(whichWeek), months);
			}
			else
			{
				monthlyDOWTrigger.WeekDays = days;
				// An existing trigger is given the parsed week number as it stands.
				monthlyDOWTrigger.WhichWeeks = whichWeek;
				monthlyDOWTrigger.Months = months;
			}

			// Runs after the trigger exists so that the base class can set its dates and time.
			base.ReadForm(form);
		}
		
		/// <summary>
		/// Adds the ordinal's number as plain label text.
		/// </summary>
		public static void WriteOrdinalsToForm(XmlForm form, short ord)
		{
			form.AddLabel(ord.ToString());
		}
	}
}
