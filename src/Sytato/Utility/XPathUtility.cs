namespace Sytato.Utility
{
	public static class XPathUtility
	{
		/// <summary>
		/// Returns an XPath expression that evaluates to the specified text; text with both quote kinds
		/// becomes a concat() of single-quoted parts and "'".
		/// </summary>
		public static string CreateXPathString(string strText)
		{
			if (strText.IndexOf('\'') < 0)
				return "'" + strText + "'";
			if (strText.IndexOf('"') < 0)
				return "\"" + strText + "\"";
			return "concat('" + strText.Replace("'", "', \"'\", '") + "')";
		}
	}
}
