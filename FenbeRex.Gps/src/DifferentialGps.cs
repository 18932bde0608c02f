/*
 * Tracks differential GPS corrections reported by the device: when the last correction was made,
 * whether corrections are active, and which station sends them. The internal setters store a new
 * value and raise the matching event only when the value differs from the stored one. Each event
 * passes this object as both sender and argument.
 */
using System;

namespace FenbeRex.Gps
{
	/// <summary>
	/// Provides information about Differential GPS corrections received by a GPS device.
	/// </summary>
	public class DifferentialGps
	{
		/// <summary>
		/// Holds the default DateTime value, the earliest representable date, until SetAge first
		/// runs, so Age before then spans from that date.
		/// </summary>
		private DateTime pLastUpdateUtc;
		private bool pIsActive;
		private int pStationId;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="LastUpdateChanged" /> event of a <see cref="DifferentialGps" />.
		/// </summary>
		public event DifferentialGpsEventHandler LastUpdateChanged;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DifferentialFixObtained" /> event of a <see cref="DifferentialGps" />.
		/// </summary>
		public event DifferentialGpsEventHandler DifferentialFixObtained;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="DifferentialFixLost" /> event of a <see cref="DifferentialGps" />.
		/// </summary>
		public event DifferentialGpsEventHandler DifferentialFixLost;

		/// <summary>
		/// Represents the callback method that will handle the <see cref="StationIDChanged" /> event of a <see cref="DifferentialGps" />.
		/// </summary>
		public event DifferentialGpsEventHandler StationIDChanged;

		internal DifferentialGps()
		{
		}

		/// <summary>
		/// The time of the last correction is the given time minus the reported age. Example:
		/// 12:00:10 with an age of 4 seconds stores 12:00:06. A later call with 12:00:11 and 5
		/// seconds gives the same time and raises nothing.
		/// </summary>
		internal void SetAge(DateTime lastUpdateUtc, TimeSpan value)
		{
			DateTime dt = new DateTime();
			dt = lastUpdateUtc;
			dt = dt.AddMilliseconds(value.TotalMilliseconds * -1);
			if (pLastUpdateUtc.Equals(dt))
			{
				return;
			}
			pLastUpdateUtc = dt;
			if (LastUpdateChanged != null)
			{
				LastUpdateChanged(this, new DifferentialGpsEventArgs(this));
			}
		}

		internal void SetIsActive(bool value)
		{
			if (pIsActive == value)
			{
				return;
			}
			pIsActive = value;
			// Turning on raises DifferentialFixObtained and turning off raises
			// DifferentialFixLost; repeating the current value raises neither.
			if (pIsActive)
			{
				if (DifferentialFixObtained != null)
				{
					DifferentialFixObtained(this, new DifferentialGpsEventArgs(this));
				}
			}
			else
			{
				if (DifferentialFixLost != null)
				{
					DifferentialFixLost(this, new DifferentialGpsEventArgs(this));
				}
			}
		}

		internal void SetStationId(int value)
		{
			if (pStationId == value)
			{
				return;
			}
			pStationId = value;
			if (StationIDChanged != null)
			{
				StationIDChanged(this, new DifferentialGpsEventArgs(this));
			}
		}

		/// <summary>
		/// Gets the timestamp of the last date and time correction from a Differential GPS service.
		/// </summary>
		public DateTime LastUpdateUtc
		{
			get { return pLastUpdateUtc; }
		}

		/// <summary>
		/// Gets the span of time that has passed since the last date and time correction from a Differential GPS service.
		/// </summary>
		public TimeSpan Age
		{
			get
			{
				// Computed from the current clock in UTC, so Age grows between updates without any
				// event being raised.
				DateTime now = DateTime.Now;
				now = now.ToUniversalTime();
				return now.Subtract(LastUpdateUtc);
			}
		}

		/// <summary>
		/// Gets a value indicating whether a Differential GPS correction has recently been obtained.
		/// </summary>
		public bool IsActive
		{
			get { return pIsActive; }
		}

		/// <summary>
		/// Gets the identifier of the DGPS station sending correctional data.
		/// </summary>
		public int StationId
		{
			get { return pStationId; }
		}
	}
}
