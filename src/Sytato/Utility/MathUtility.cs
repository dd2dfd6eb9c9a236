using System;

namespace Sytato.Utility
{
	public static class MathUtility
	{
		/// <summary>
		/// Returns the distance along a sphere of the specified radius between two points given in degrees
		/// (haversine formula).
		/// </summary>
		public static double GreatCircleDistance(double fRadius, double fLatitude1, double fLongitude1, double fLatitude2, double fLongitude2)
		{
			double fLat1 = fLatitude1 * Math.PI / 180.0, fLat2 = fLatitude2 * Math.PI / 180.0;
			double fSinLat = Math.Sin((fLat2 - fLat1) / 2.0);
			double fSinLon = Math.Sin((fLongitude2 - fLongitude1) * Math.PI / 360.0);
			double fA = fSinLat * fSinLat + Math.Cos(fLat1) * Math.Cos(fLat2) * fSinLon * fSinLon;
			return fRadius * 2.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(fA)));
		}
	}
}
