// Stand-in for the trigger classes and enums of the Task Scheduler 1.0 interop library (see ScheduledTasks.cs).
using System;
using System.Runtime.Serialization;

namespace TaskScheduler {
	[Flags]
	public enum DaysOfTheWeek : short {
		Sunday = 0x1, Monday = 0x2, Tuesday = 0x4, Wednesday = 0x8, Thursday = 0x10, Friday = 0x20, Saturday = 0x40
	}

	[Flags]
	public enum MonthsOfTheYear : short {
		January = 0x1, February = 0x2, March = 0x4, April = 0x8, May = 0x10, June = 0x20, July = 0x40,
		August = 0x80, September = 0x100, October = 0x200, November = 0x400, December = 0x800
	}

	public enum WhichWeek : short {
		First = 1, Second = 2, Third = 3, Fourth = 4, Last = 5
	}

	[DataContract(Namespace = ""), KnownType(typeof(DailyTrigger)), KnownType(typeof(WeeklyTrigger)),
	 KnownType(typeof(MonthlyTrigger)), KnownType(typeof(MonthlyDOWTrigger)), KnownType(typeof(RunOnceTrigger)),
	 KnownType(typeof(OnIdleTrigger)), KnownType(typeof(OnLogonTrigger)), KnownType(typeof(OnSystemStartTrigger))]
	public abstract class Trigger {
	}

	[DataContract(Namespace = "")]
	public abstract class StartableTrigger : Trigger {
		[DataMember] private DateTime begin = DateTime.Today, end;
		[DataMember] private bool hasEnd;
		[DataMember] private short hour, minute;

		protected StartableTrigger(short hour, short minutes) {
			StartHour = hour;
			StartMinute = minutes;
		}

		public DateTime BeginDate { get { return begin; } set { begin = value.Date; } }
		/// <summary>Setting an end date turns it on.</summary>
		public DateTime EndDate { get { return end; } set { end = value.Date; hasEnd = true; } }
		public bool HasEndDate { get { return hasEnd; } set { hasEnd = value; } }

		public short StartHour {
			get { return hour; }
			set {
				if (value < 0 || value > 23)
					throw new ArgumentOutOfRangeException("StartHour");
				hour = value;
			}
		}

		public short StartMinute {
			get { return minute; }
			set {
				if (value < 0 || value > 59)
					throw new ArgumentOutOfRangeException("StartMinute");
				minute = value;
			}
		}
	}

	[DataContract(Namespace = "")]
	public class DailyTrigger : StartableTrigger {
		[DataMember] public short DaysInterval;

		public DailyTrigger(short hour, short minutes, short daysInterval) : base(hour, minutes) {
			DaysInterval = daysInterval;
		}
	}

	[DataContract(Namespace = "")]
	public class WeeklyTrigger : StartableTrigger {
		[DataMember] public short WeeksInterval;
		[DataMember] public DaysOfTheWeek WeekDays;

		public WeeklyTrigger(short hour, short minutes, DaysOfTheWeek daysOfTheWeek, short weeksInterval) : base(hour, minutes) {
			WeekDays = daysOfTheWeek;
			WeeksInterval = weeksInterval;
		}
	}

	[DataContract(Namespace = "")]
	public class MonthlyTrigger : StartableTrigger {
		[DataMember] public int[] Days;
		[DataMember] public MonthsOfTheYear Months = (MonthsOfTheYear) 0xFFF;

		public MonthlyTrigger(short hour, short minutes, int[] days) : base(hour, minutes) {
			Days = days;
		}
	}

	[DataContract(Namespace = "")]
	public class MonthlyDOWTrigger : StartableTrigger {
		[DataMember] public DaysOfTheWeek WeekDays;
		[DataMember] public short WhichWeeks;
		[DataMember] public MonthsOfTheYear Months;

		public MonthlyDOWTrigger(short hour, short minutes, DaysOfTheWeek daysOfTheWeek, WhichWeek whichWeeks, MonthsOfTheYear months) : base(hour, minutes) {
			WeekDays = daysOfTheWeek;
			WhichWeeks = (short) whichWeeks;
			Months = months;
		}
	}

	[DataContract(Namespace = "")]
	public class RunOnceTrigger : StartableTrigger {
		public RunOnceTrigger(DateTime runDateTime) : base((short) runDateTime.Hour, (short) runDateTime.Minute) {
			BeginDate = runDateTime;
		}
	}

	[DataContract(Namespace = "")]
	public class OnIdleTrigger : Trigger {
	}

	[DataContract(Namespace = "")]
	public class OnLogonTrigger : Trigger {
	}

	[DataContract(Namespace = "")]
	public class OnSystemStartTrigger : Trigger {
	}
}
