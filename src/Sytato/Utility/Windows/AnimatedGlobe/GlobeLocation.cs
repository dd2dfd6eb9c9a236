using System;
using System.Windows.Media;
using Sytato.Utility;

namespace Sytato.Utility.Windows.AnimatedGlobe
{
	// Stores the desired text and color that will appear at a specified
	// location on an animated globe.
	public class GlobeLocation : IEquatable<GlobeLocation>
	{
		// The color to use for the text.
		private readonly Color m_color;

		// The text to display.
		private readonly string m_strText;

		// The latitude of the center of the text that will appear on the animated globe.
		private readonly double m_fLatitude;

		// The longitude of the center of the text that wil appear on the animated globe.
		private readonly double m_fLongitude;

		/// <summary>
		/// Values are stored as given, with no range checks on latitude or longitude.
		/// </summary>
		public GlobeLocation(string strText, Color color, double fLatitude, double fLongitude)
		{
			m_strText = strText;
			m_color = color;
			m_fLatitude = fLatitude;
			m_fLongitude = fLongitude;
		}

		///<summary>The text to display.</summary>
		public string Text
		{
			get
			{
				return m_strText;
			}
		}

		///<summary>The color to use for the text.</summary>
		public Color Color
		{
			get
			{
				return m_color;
			}
		}

		///<summary>The latitude of the center of the text that will appear on the animated globe.</summary>
		public double Latitude
		{
			get
			{
				return m_fLatitude;
			}
		}

		///<summary>The longitude of the center of the text that will appear on the animated globe.</summary>
		public double Longitude
		{
			get
			{
				return m_fLongitude;
			}
		}

		#region Operator overloads

		public Boolean Equals(GlobeLocation other)
		{
			// Equal only when latitude, longitude, text and color all match.
			return (other != null && Latitude == other.m_fLatitude && Longitude == other.m_fLongitude && Text == other.m_strText && m_color == other.m_color);
		}

		/// <summary>
		/// Null or a non-GlobeLocation casts to null, which the typed Equals rejects.
		/// </summary>
		public override Boolean Equals(Object obj) { return Equals(obj as GlobeLocation); }

		public override Int32 GetHashCode()
		{
			// Every field is readonly, so this hash never changes after construction, and it
			// covers the same four values that Equals compares.
			return HashCodeUtility.CombineHashCodes(Latitude.GetHashCode(), m_fLongitude.GetHashCode(), m_strText.GetHashCode(), m_color.GetHashCode());
		}

		public static Boolean operator ==(GlobeLocation left, GlobeLocation right) { return ObjectImpl.OperatorEquality(left, right); }
		/// <summary>
		/// Defined through == so the two operators can never disagree.
		/// </summary>
		public static Boolean operator !=(GlobeLocation left, GlobeLocation right) { return !(left == right); }

		#endregion
	}
}
