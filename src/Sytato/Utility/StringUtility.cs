/*
 * Joins the strings with the separator by passing both to String.Join.
 */
using System;
using System.Collections.Generic;

namespace Sytato.Utility
{
	public static class StringUtility
	{
		public static string Join(string strSeparator, IEnumerable<string> seqStrings)
		{
			return String.Join(strSeparator, seqStrings);
		}
	}
}
