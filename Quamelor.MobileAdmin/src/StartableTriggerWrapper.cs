/*
 * Holds the form logic shared by schedules that have a begin date, an optional end date and a
 * start time. WriteForm emits start date, end-date checkbox, end date, and a 12-hour time with a
 * PM checkbox. ReadForm parses them back into the trigger. Each field is keyed by a localized
 * string or a culture day, month or PM name, so the same strings must be used when writing and
 * reading. Subclasses call base.ReadForm only after they have created their trigger, because
 * ReadForm does nothing while startableTrigger is null. ReadShort, ReadInt and GetDateTime turn
 * every parse or range failure into an ArgumentException with a localized message.
 */
namespace Quamelor.MobileAdmin
{

	using System;
	using System.Globalization;
	using TaskScheduler;

	/// <summary>
	/// Summary description for StartableTriggerWrapper.
	/// </summary>
	internal class StartableTriggerWrapper : TriggerWrapper
	{
		/// <summary>
		/// The startable trigger
		/// </summary>
		protected StartableTrigger startableTrigger;

		/// <summary>
		/// A null trigger stands for a new schedule that has not been created yet; subclasses
		/// create it in their ReadForm.
		/// </summary>
		public StartableTriggerWrapper(StartableTrigger trigger) : base()
		{
			startableTrigger = trigger;
		}

		#region Properties
		public override string Description
		{
			get
			{
				if (startableTrigger == null)
					return GetLocalString("New Schedule");
				// The outer Format with an empty argument array runs the first result through
				// Format a second time, for example turning doubled braces into single ones.
				return String.Format(String.Format(GetLocalString("At Time"), StartTime), new object[] { } );
			}
		}

		public DateTime StartTime
		{
			// Puts the stored hour and minute on 1 January of year 1 so they can be formatted as a
			// time. It reads the trigger directly, so callers check for null first.
			get { return new DateTime(1, 1, 1, startableTrigger.StartHour, startableTrigger.StartMinute, 0); }
		}

		public override Trigger Trigger
		{
			// Null for a new schedule until a subclass's ReadForm creates it.
			get { return startableTrigger; }
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			// Get the stuff to display.  There's special behavior for the new triggers.
			DateTime start;
			short hour, minute;
			DateTime end;
			bool hasEnd;
			// A new trigger is pre-filled with the server's current date and time and no end date.
			if (startableTrigger == null)
			{   // New trigger
				start = scheduler.GetServerDateTime();
				hour = (short) start.Hour;
				minute = (short) start.Minute;
				hasEnd = false;
				end = scheduler.GetServerDateTime();
			}
			else
			{   // Existing trigger
				start = startableTrigger.BeginDate; 
				hour = startableTrigger.StartHour;
				minute = startableTrigger.StartMinute;
				hasEnd = startableTrigger.HasEndDate;
				// The end-date fields are always written; without an end date they hold the
				// server's current date so the user can tick the box and edit from there.
				if (hasEnd)
					end = startableTrigger.EndDate;
				else
					end = scheduler.GetServerDateTime();
			}
				
			form.AddNumeric(GetLocalString("Start Year"), start.Year, true);
			form.AddNumeric(GetLocalString("Start Month"), start.Month, true);
			form.AddNumeric(GetLocalString("Start Day"), start.Day, true);
			form.AddCheckbox(GetLocalString("End Date"), hasEnd);
			form.AddNumeric(GetLocalString("End Year"), end.Year, false);
			form.AddNumeric(GetLocalString("End Month"), end.Month, false);
			form.AddNumeric(GetLocalString("End Day"), end.Day, false);
			form.AddLabel(GetLocalString("Start Time"));
			// Converts to 12-hour form: 13 becomes 1 with PM ticked, 0 stays 0 without PM.
			bool pm = hour >= 12;
			if (pm)
				hour -= 12;
			form.AddNumeric(GetLocalString("Hour"), hour, true);
			form.AddNumeric(GetLocalString("Minute"), minute, true);
			form.AddCheckbox(scheduler.CurrentCulture.DateTimeFormat.PMDesignator, pm);
			form.AddSubmit(GetLocalString("Save"));
		}

		/// <summary>
		/// Any failure, such as a null or non-numeric string, a value beyond the range of short, or
		/// a value outside min to max, becomes an ArgumentException carrying errorMessage. For
		/// example, "60" with a range of 0 to 59 fails.
		/// </summary>
		protected static short ReadShort(string strValue, short min, short max, string errorMessage)
		{
			try
			{
				short r = Int16.Parse(strValue);
				if (r < min || r > max)
					throw new ArgumentException();
				return r;
			}
			catch (Exception)
			{
				throw new ArgumentException(errorMessage);
			}
		}

		/// <summary>
		/// Works like ReadShort but over int. The inner range exception is caught in the same way
		/// and replaced by errorMessage.
		/// </summary>
		protected static int ReadInt(string strValue, int min, int max, string errorMessage)
		{
			try
			{
				int r = Int32.Parse(strValue);
				if ((r < min) || (r > max))
					throw new ArgumentException();
				return r;
			}
			catch (Exception)
			{
				throw new ArgumentException(errorMessage);
			}
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// Does nothing for a new schedule, which is why subclasses create the trigger before
			// calling this method.
			if (startableTrigger != null)
			{
				startableTrigger.BeginDate = GetDateTime(
					form[GetLocalString("Start Year")], 
					form[GetLocalString("Start Month")], 
					form[GetLocalString("Start Day")] );
				// An end date is read only when its checkbox came back as "true", and it must not
				// be earlier than the begin date.
				if (form[GetLocalString("End Date")].Equals("true"))
				{
					startableTrigger.EndDate = GetDateTime(
						form[GetLocalString("End Year")], 
						form[GetLocalString("End Month")], 
						form[GetLocalString("End Day")] );
					if (startableTrigger.EndDate < startableTrigger.BeginDate)
						throw new ArgumentException(GetLocalString("End Date Before Start Date"));
				}
				else
				{
					// Unticking the box clears any stored end date.
					startableTrigger.HasEndDate = false;
				}
				// The hour is read as 0 to 11 and moved into the afternoon by the PM checkbox. For
				// example, 11 with PM becomes 23.
				startableTrigger.StartHour = ReadShort(form[GetLocalString("Hour")], 0, 11, String.Format(GetLocalString("Hour Range Error"), 0, 11));
				if (form[scheduler.CurrentCulture.DateTimeFormat.PMDesignator].Equals("true"))
					startableTrigger.StartHour += 12;
				startableTrigger.StartMinute = ReadShort(form[GetLocalString("Minute")], 0, 59, String.Format(GetLocalString("Minute Range Error"), 0, 59));
			}
		}

		/// <summary>
		/// Year and month are validated first because the day's upper limit depends on both. For
		/// February 2024, DaysInMonth gives 29, so "30" fails with a message naming 29.
		/// </summary>
		public DateTime GetDateTime(string strYear, string strMonth, string strDay)
		{
			int year = ReadInt(strYear, 1, 9999, String.Format(GetLocalString("Year Range Error"), 1, 9999));
			int month = ReadInt(strMonth, 1, 12, String.Format(GetLocalString("Month Range Error"), 1, 12));
			int day = ReadInt(strDay, 1, DateTime.DaysInMonth(year, month), String.Format(GetLocalString("Day Range Error"), 1, DateTime.DaysInMonth(year, month)));
			return new DateTime(year, month, day);
		}

		#region Months and days
		/// <summary>
		/// Maps one weekday flag to the culture's abbreviated day name. A combined or zero value
		/// yields an empty string. These names also serve as the checkbox keys.
		/// </summary>
		public string WeekdayString(DaysOfTheWeek day)
		{
			DateTimeFormatInfo format = scheduler.CurrentCulture.DateTimeFormat;
			switch (day)
			{
				case DaysOfTheWeek.Monday: return format.GetAbbreviatedDayName(DayOfWeek.Monday);
				case DaysOfTheWeek.Tuesday: return format.GetAbbreviatedDayName(DayOfWeek.Tuesday);
				case DaysOfTheWeek.Wednesday: return format.GetAbbreviatedDayName(DayOfWeek.Wednesday);
				case DaysOfTheWeek.Thursday: return format.GetAbbreviatedDayName(DayOfWeek.Thursday);
				case DaysOfTheWeek.Friday: return format.GetAbbreviatedDayName(DayOfWeek.Friday);
				case DaysOfTheWeek.Saturday: return format.GetAbbreviatedDayName(DayOfWeek.Saturday);
				case DaysOfTheWeek.Sunday: return format.GetAbbreviatedDayName(DayOfWeek.Sunday);
				default: return "";
			}
		}

		/// <summary>
		/// Maps one month flag to the culture's abbreviated month name, 1 to 12. Combined or zero
		/// values yield an empty string. The names double as checkbox keys.
		/// </summary>
		public string MonthString(MonthsOfTheYear month)
		{
			DateTimeFormatInfo format = scheduler.CurrentCulture.DateTimeFormat;
			switch (month)
			{
				case MonthsOfTheYear.January: return format.GetAbbreviatedMonthName(1);
				case MonthsOfTheYear.February: return format.GetAbbreviatedMonthName(2);
				case MonthsOfTheYear.March: return format.GetAbbreviatedMonthName(3);
				case MonthsOfTheYear.April: return format.GetAbbreviatedMonthName(4);
				case MonthsOfTheYear.May: return format.GetAbbreviatedMonthName(5);
				case MonthsOfTheYear.June: return format.GetAbbreviatedMonthName(6);
				case MonthsOfTheYear.July: return format.GetAbbreviatedMonthName(7);
				case MonthsOfTheYear.August: return format.GetAbbreviatedMonthName(8);
				case MonthsOfTheYear.September: return format.GetAbbreviatedMonthName(9);
				case MonthsOfTheYear.October: return format.GetAbbreviatedMonthName(10);
				case MonthsOfTheYear.November: return format.GetAbbreviatedMonthName(11);
				case MonthsOfTheYear.December: return format.GetAbbreviatedMonthName(12);
				default: return "";
			}
		}

		/// <summary>
		/// Writes one checkbox per month, ticked when that month's bit is set in months.
		/// </summary>
		public void WriteMonthsToForm(XmlForm form, MonthsOfTheYear months)
		{
			form.AddCheckbox(MonthString(MonthsOfTheYear.January), (((int) months & (int) MonthsOfTheYear.January) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.February), (((int) months & (int) MonthsOfTheYear.February) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.March), (((int) months & (int) MonthsOfTheYear.March) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.April), (((int) months & (int) MonthsOfTheYear.April) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.May), (((int) months & (int) MonthsOfTheYear.May) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.June), (((int) months & (int) MonthsOfTheYear.June) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.July), (((int) months & (int) MonthsOfTheYear.July) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.August), (((int) months & (int) MonthsOfTheYear.August) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.September), (((int) months & (int) MonthsOfTheYear.September) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.October), (((int) months & (int) MonthsOfTheYear.October) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.November), (((int) months & (int) MonthsOfTheYear.November) != 0));
			form.AddCheckbox(MonthString(MonthsOfTheYear.December), (((int) months & (int) MonthsOfTheYear.December) != 0));
		}

		/// <summary>
		/// Starts from 0 and adds each month whose checkbox value is "true". It returns 0 if none
		/// are ticked and expects every month key to be present in the form.
		/// </summary>
		public MonthsOfTheYear ReadMonthsFromForm(System.Collections.Specialized.NameValueCollection form)
		{
			MonthsOfTheYear r = 0;
			if (form[MonthString(MonthsOfTheYear.January)].Equals("true"))
				r |= MonthsOfTheYear.January;
			if (form[MonthString(MonthsOfTheYear.February)].Equals("true"))
				r |= MonthsOfTheYear.February;
			if (form[MonthString(MonthsOfTheYear.March)].Equals("true"))
				r |= MonthsOfTheYear.March;
			if (form[MonthString(MonthsOfTheYear.April)].Equals("true"))
				r |= MonthsOfTheYear.April;
			if (form[MonthString(MonthsOfTheYear.May)].Equals("true"))
				r |= MonthsOfTheYear.May;
			if (form[MonthString(MonthsOfTheYear.June)].Equals("true"))
				r |= MonthsOfTheYear.June;
			if (form[MonthString(MonthsOfTheYear.July)].Equals("true"))
				r |= MonthsOfTheYear.July;
			if (form[MonthString(MonthsOfTheYear.August)].Equals("true"))
				r |= MonthsOfTheYear.August;
			if (form[MonthString(MonthsOfTheYear.September)].Equals("true"))
				r |= MonthsOfTheYear.September;
			if (form[MonthString(MonthsOfTheYear.October)].Equals("true"))
				r |= MonthsOfTheYear.October;
			if (form[MonthString(MonthsOfTheYear.November)].Equals("true"))
				r |= MonthsOfTheYear.November;
			if (form[MonthString(MonthsOfTheYear.December)].Equals("true"))
				r |= MonthsOfTheYear.December;
			return r;
		}

		/// <summary>
		/// Writes one checkbox per weekday, Monday through Sunday, ticked when that day's bit is
		/// set.
		/// </summary>
		public void WriteDaysOfWeekToForm(XmlForm form, DaysOfTheWeek days)
		{
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Monday), (((int) days & (int) DaysOfTheWeek.Monday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Tuesday), (((int) days & (int) DaysOfTheWeek.Tuesday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Wednesday), (((int) days & (int) DaysOfTheWeek.Wednesday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Thursday), (((int) days & (int) DaysOfTheWeek.Thursday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Friday), (((int) days & (int) DaysOfTheWeek.Friday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Saturday), (((int) days & (int) DaysOfTheWeek.Saturday) != 0));
			form.AddCheckbox(WeekdayString(DaysOfTheWeek.Sunday), (((int) days & (int) DaysOfTheWeek.Sunday) != 0));
		}

		/// <summary>
		/// Builds the weekday flags from the checkboxes whose value is "true". Each weekday key
		/// must be present in the form, and the result is 0 if none are ticked.
		/// </summary>
		public DaysOfTheWeek ReadDaysOfTheWeekFromForm(System.Collections.Specialized.NameValueCollection form)
		{
			DaysOfTheWeek r = 0;
			if (form[WeekdayString(DaysOfTheWeek.Monday)].Equals("true"))
				r |= DaysOfTheWeek.Monday;
			if (form[WeekdayString(DaysOfTheWeek.Tuesday)].Equals("true"))
				r |= DaysOfTheWeek.Tuesday;
			if (form[WeekdayString(DaysOfTheWeek.Wednesday)].Equals("true"))
				r |= DaysOfTheWeek.Wednesday;
			if (form[WeekdayString(DaysOfTheWeek.Thursday)].Equals("true"))
				r |= DaysOfTheWeek.Thursday;
			if (form[WeekdayString(DaysOfTheWeek.Friday)].Equals("true"))
				r |= DaysOfTheWeek.Friday;
			if (form[WeekdayString(DaysOfTheWeek.Saturday)].Equals("true"))
				r |= DaysOfTheWeek.Saturday;
			if (form[WeekdayString(DaysOfTheWeek.Sunday)].Equals("true"))
				r |= DaysOfTheWeek.Sunday;
			return r;
		}
		#endregion
	}

}
