/*
 * Holds read-only snapshots of a user's profile, location and settings, each set once in a
 * constructor. Location builds its display text from city, state and a country name looked up in
 * resources. StockUserSettings converts to and from a small XML element: Create reads the
 * ActiveVersionName child, and AsXmlElement writes it back, so the value survives a round trip.
 */
using System;
using System.Linq;
using System.Xml;

namespace VelneRel.Data
{
	internal abstract class UserProfile
	{
		public abstract string DisplayName { get; }
		public abstract Location DisplayLocation { get; }
		public abstract string ImageToken { get; }
		public abstract DateTime LastModified { get; }
	}

	internal sealed class StockUserProfile : UserProfile
	{
		private readonly string m_strDisplayName;
		private readonly Location m_location;
		private readonly string m_strImageToken;
		private readonly DateTime m_dtLastModified;

		/// <summary>
		/// Values are stored exactly as passed, with no checks, so any of them may be null.
		/// </summary>
		public StockUserProfile(string strDisplayName, Location location, string strImageToken, DateTime dtLastModified)
		{
			m_strDisplayName = strDisplayName;
			m_location = location;
			m_strImageToken = strImageToken;
			m_dtLastModified = dtLastModified;
		}

		public override string DisplayName { get { return m_strDisplayName; } }
		public override Location DisplayLocation { get { return m_location; } }
		public override string ImageToken { get { return m_strImageToken; } }
		public override DateTime LastModified { get { return m_dtLastModified; } }
	}

	/// <summary>
	/// A place a user shows as; it displays as "City, State, Country" with the country's name.
	/// </summary>
	internal abstract class Location
	{
		public abstract string CountryCode { get; }
		public abstract string State { get; }
		public abstract string City { get; }

		public string CountryName
		{
			get
			{
				// A null or empty code is returned unchanged, so ToString drops it and no
				// "Territory_" key without a code is ever looked up.
				if (String.IsNullOrEmpty(CountryCode))
					return CountryCode;
				// The resource key is "Territory_" plus the code, read in CountryData.Culture; if
				// no entry exists, GetString returns null and the raw code is shown instead.
				return CountryData.ResourceManager.GetString("Territory_" + CountryCode, CountryData.Culture) ?? CountryCode;
			}
		}

		public override string ToString()
		{
			// Null or empty parts are filtered out before joining, so no stray separators appear:
			// City "Springfield", State null and country "Utopia" give "Springfield, Utopia", and
			// all-empty parts give "".
			return String.Join(", ", new[] { City, State, CountryName }.Where(str => !String.IsNullOrEmpty(str)).ToArray());
		}
	}

	internal sealed class StockLocation : Location
	{
		private readonly string m_strCountryCode;
		private readonly string m_strState;
		private readonly string m_strCity;

		public StockLocation(string strCountryCode, string strState, string strCity)
		{
			m_strCountryCode = strCountryCode;
			m_strState = strState;
			m_strCity = strCity;
		}

		public override string CountryCode { get { return m_strCountryCode; } }
		public override string State { get { return m_strState; } }
		public override string City { get { return m_strCity; } }
	}

	internal abstract class UserSettings
	{
		public abstract string ActiveVersionName { get; }
		public abstract DateTime LastModified { get; }
		public abstract XmlElement AsXmlElement();
	}

	/// <summary>
	/// User settings kept as &lt;Settings&gt;&lt;ActiveVersionName&gt;…&lt;/ActiveVersionName&gt;&lt;/Settings&gt;.
	/// </summary>
	internal sealed class StockUserSettings : UserSettings
	{
		private const string c_strSettings = "Settings";
		private const string c_strActiveVersionName = "ActiveVersionName";
		private readonly string m_strActiveVersionName;
		private readonly DateTime m_dtLastModified;

		public StockUserSettings(string strActiveVersionName, DateTime dtLastModified)
		{
			m_strActiveVersionName = strActiveVersionName;
			m_dtLastModified = dtLastModified;
		}

		public static StockUserSettings Create(XmlElement elemSettings, DateTime dtLastModified)
		{
			// A null element or a missing ActiveVersionName child both lead to a null
			// ActiveVersionName; if there are duplicates, SelectSingleNode takes the first one.
			XmlNode node = elemSettings == null ? null : elemSettings.SelectSingleNode(c_strActiveVersionName);
			return new StockUserSettings(node == null ? null : node.InnerText, dtLastModified);
		}

		public override string ActiveVersionName { get { return m_strActiveVersionName; } }
		public override DateTime LastModified { get { return m_dtLastModified; } }

		public override XmlElement AsXmlElement()
		{
			// Each call builds a new XmlDocument, so the returned element is never shared between
			// calls.
			var doc = new XmlDocument();
			XmlElement elemSettings = doc.CreateElement(c_strSettings);
			// A null name writes no child element, so Create reading this element back returns
			// null again.
			if (m_strActiveVersionName != null)
				elemSettings.AppendChild(doc.CreateElement(c_strActiveVersionName)).InnerText = m_strActiveVersionName;
			// The Settings element becomes the document's root, so its OwnerDocument holds it as
			// DocumentElement.
			doc.AppendChild(elemSettings);
			return elemSettings;
		}
	}
}
