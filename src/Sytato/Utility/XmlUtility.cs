using System;
using System.Xml;

namespace Sytato.Utility
{
	public static class XmlUtility
	{
		/// <summary>
		/// Parses the text as an XML element; null or empty text gives null.
		/// </summary>
		public static XmlElement ReadElement(string strXml)
		{
			if (String.IsNullOrEmpty(strXml))
				return null;
			var doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(strXml);
			return doc.DocumentElement;
		}
	}
}
