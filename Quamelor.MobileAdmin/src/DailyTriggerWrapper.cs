/*
 * Lets a daily schedule be edited through an XmlForm. WriteForm writes the shared start, end and
 * time fields from StartableTriggerWrapper and then adds the number of days between starts.
 * ReadForm parses that interval, creates the trigger if there is none, and only then calls
 * base.ReadForm. The base method ignores the form while the trigger is null, so this order is what
 * lets a new trigger get its dates and time.
 */
namespace Quamelor.MobileAdmin
{
	using System;
	using TaskScheduler;

	/// <summary>
	/// Summary description for DailyTriggerWrapper.
	/// </summary>
	internal class DailyTriggerWrapper : StartableTriggerWrapper
	{
		private DailyTrigger dailyTrigger
		{
			get { return (DailyTrigger) startableTrigger; }
			set { startableTrigger = value; }
		}
		
		public DailyTriggerWrapper(DailyTrigger trigger) : base(trigger) {}
		
		#region Properties
		public override string Description
		{
			get
			{
				// With an interval of 1 the text shows only the start time; otherwise the interval
				// is passed as a second format argument.
				if (dailyTrigger != null)
					if (dailyTrigger.DaysInterval==1)
						return String.Format(GetLocalString("Every Day"), StartTime);
					else
						return String.Format(GetLocalString("Every Few Days"), StartTime, dailyTrigger.DaysInterval);
				return GetLocalString("New Daily");
			}
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			base.WriteForm(form);
			// A new trigger starts the form at one day between starts.
			short days = 1;
			if (dailyTrigger!=null)
				days = dailyTrigger.DaysInterval;
			form.AddNumeric(GetLocalString("Days Between Starts"), days, true);
		}

		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
			// The interval must lie between 1 and Int16.MaxValue.
			short days = ReadShort(form[GetLocalString("Days Between Starts")], 1, Int16.MaxValue, String.Format(GetLocalString("Interval Error"), 1, Int16.MaxValue));
			// The hour and minute of 0 given to a new trigger are replaced by base.ReadForm.
			if (dailyTrigger == null)
				dailyTrigger = new DailyTrigger(0, 0, days);
			else
				dailyTrigger.DaysInterval = days;
			base.ReadForm(form);
		}
	}
}
