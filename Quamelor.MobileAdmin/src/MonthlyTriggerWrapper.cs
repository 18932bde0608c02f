/*
 * Lets a schedule that runs on one day of the month in chosen months be edited through an XmlForm.
 * WriteForm shows the base fields, a single day number and month checkboxes. ReadForm builds a
 * one-element day array, creates or updates the trigger, sets its months, and then hands the rest
 * to base.ReadForm.
 */
namespace Quamelor.MobileAdmin
{
	using System;
	using TaskScheduler;

	/// <summary>
	/// Summary description for MonthlyTriggerWrapper.
	/// </summary>
	internal class MonthlyTriggerWrapper : StartableTriggerWrapper
	{
		// default values for new triggers
		public static MonthsOfTheYear allMonths = (MonthsOfTheYear) (MonthsOfTheYear.January
			| MonthsOfTheYear.February | MonthsOfTheYear.March | MonthsOfTheYear.April
			| MonthsOfTheYear.May | MonthsOfTheYear.June | MonthsOfTheYear.July
			| MonthsOfTheYear.August | MonthsOfTheYear.September | MonthsOfTheYear.October
			| MonthsOfTheYear.November | MonthsOfTheYear.December);

		/// <summary>
		/// Views the shared base field as a MonthlyTrigger.
		/// </summary>
		private MonthlyTrigger monthlyTrigger
		{
			get { return (MonthlyTrigger) startableTrigger; }
			set { startableTrigger = value; }
		}
		
		public MonthlyTriggerWrapper(MonthlyTrigger trigger) : base(trigger) {}
		
		#region Properties
		public override string Description
		{
			get
			{
				if (monthlyTrigger != null)
					return String.Format(GetLocalString("Monthly"), StartTime);
				return GetLocalString("New Monthly");
			}
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			base.WriteForm(form);
			int day = 1;
			MonthsOfTheYear months = allMonths;
			if (monthlyTrigger != null)
			{
				// Only the first entry of the trigger's day array is shown, so any further days
				// are not displayed.
				day = monthlyTrigger.Days[0];	// We only support 1 day
				months = monthlyTrigger.Months;
			}
			// A new trigger defaults to day 1 of every month.
			form.AddNumeric(GetLocalString("Start On Day"), day, true);
			form.AddLabel(GetLocalString("Of Months"));
			WriteMonthsToForm(form, months);
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// Parse the day
			int day = ReadInt(form[GetLocalString("Start On Day")], 1, 31, String.Format(GetLocalString("Day Range Error"), 1, 31));
			// The day is checked only against 1 to 31, not against the length of each month.
			int[] days = { day };

			// Update the trigger
			if (monthlyTrigger == null)
				monthlyTrigger = new MonthlyTrigger(0, 0, days);
			else
				monthlyTrigger.Days = days;
			// Set for both new and existing triggers. If no month box is ticked, the value is 0.
			monthlyTrigger.Months = ReadMonthsFromForm(form);

			// Comes last because the base class only updates a trigger that already exists.
			base.ReadForm(form);
		}
	}
}
