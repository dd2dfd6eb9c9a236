/*
 * Throws an ArgumentNullException with no parameter name when the reference is null.
 */
using System;

namespace Sytato.Utility
{
	public static class Verify
	{
		public static void IsNotNull<T>(T obj) where T : class
		{
			if (obj == null)
				throw new ArgumentNullException();
		}
	}
}
