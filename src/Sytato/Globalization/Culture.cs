using System;
using System.Globalization;

namespace Sytato.Globalization
{
	/// <summary>
	/// A culture for localized text, formatting and comparing strings.
	/// </summary>
	public sealed class Culture
	{
		private Culture(CultureInfo culture)
		{
			m_culture = culture;
		}

		/// <summary>
		/// Gets the culture of the current thread's user interface.
		/// </summary>
		public static Culture Current
		{
			get { return new Culture(CultureInfo.CurrentUICulture); }
		}

		/// <summary>
		/// Gets the culture name, e.g. "en-US".
		/// </summary>
		public string Name
		{
			get { return m_culture.Name; }
		}

		public StringComparer StringComparer
		{
			get { return StringComparer.Create(m_culture, false); }
		}

		public string Format(string strFormat, params object[] aobjArgs)
		{
			return String.Format(m_culture, strFormat, aobjArgs);
		}

		public override string ToString()
		{
			return Name;
		}

		private readonly CultureInfo m_culture;
	}
}
