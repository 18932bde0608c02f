/*
 * Positions, track lengths, distances and speeds. A position holds latitude and longitude in
 * decimal degrees; a track's length is the sum of the great-circle legs between its positions.
 * A distance or speed keeps its value with the unit it is in and converts to another unit.
 */
using System;
using System.Collections;
using System.Globalization;

namespace FenbeRex.Gps
{
	public class Position
	{
		private double pLatitude;
		private double pLongitude;

		public Position(double latitude, double longitude)
		{
			pLatitude = latitude;
			pLongitude = longitude;
		}

		/// <summary>
		/// Degrees, north positive.
		/// </summary>
		public double Latitude
		{
			get { return pLatitude; }
		}

		/// <summary>
		/// Degrees, east positive.
		/// </summary>
		public double Longitude
		{
			get { return pLongitude; }
		}

		public Position Clone()
		{
			return new Position(pLatitude, pLongitude);
		}

		/// <summary>
		/// Great-circle distance (haversine) on a sphere of the Earth's mean radius.
		/// </summary>
		internal Distance DistanceTo(Position other)
		{
			double radians = Math.PI / 180.0;
			double dLat = (other.pLatitude - pLatitude) * radians;
			double dLon = (other.pLongitude - pLongitude) * radians;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(pLatitude * radians) * Math.Cos(other.pLatitude * radians) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			return new Distance(2 * 6371008.8 * Math.Asin(Math.Min(1.0, Math.Sqrt(a))), 1.0, "m");
		}
	}

	public class PositionCollection
	{
		private ArrayList pItems = new ArrayList();

		public PositionCollection()
		{
		}

		public void Add(Position position)
		{
			pItems.Add(position);
		}

		public void Clear()
		{
			pItems.Clear();
		}

		public Distance TotalDistance
		{
			get
			{
				double meters = 0;
				for (int i = 1; i < pItems.Count; i++)
				{
					meters += ((Position)pItems[i - 1]).DistanceTo((Position)pItems[i]).Value;
				}
				return new Distance(meters, 1.0, "m");
			}
		}
	}

	public class Distance
	{
		private double pValue;
		private double pMetersPerUnit;
		private string pUnit;

		internal Distance(double value, double metersPerUnit, string unit)
		{
			pValue = value;
			pMetersPerUnit = metersPerUnit;
			pUnit = unit;
		}

		public double Value
		{
			get { return pValue; }
		}

		public Distance ToMeters()
		{
			return new Distance(pValue * pMetersPerUnit, 1.0, "m");
		}

		public Distance ToFeet()
		{
			return new Distance(pValue * pMetersPerUnit / 0.3048, 0.3048, "ft");
		}

		public override string ToString()
		{
			return pValue.ToString("0.#", CultureInfo.CurrentCulture) + " " + pUnit;
		}
	}

	public class Speed
	{
		private double pValue;
		private double pKnotsPerUnit;
		private string pUnit;

		internal Speed(double value, double knotsPerUnit, string unit)
		{
			pValue = value;
			pKnotsPerUnit = knotsPerUnit;
			pUnit = unit;
		}

		public Speed ToKilometersPerHour()
		{
			return new Speed(pValue * pKnotsPerUnit * 1.852, 1 / 1.852, "km/h");
		}

		public Speed ToStatuteMilesPerHour()
		{
			return new Speed(pValue * pKnotsPerUnit * 1.852 / 1.609344, 1.609344 / 1.852, "mph");
		}

		public override string ToString()
		{
			return pValue.ToString("0.#", CultureInfo.CurrentCulture) + " " + pUnit;
		}
	}
}
