using System;

namespace Sytato.Utility
{
	/// <summary>
	/// Helps implement the members of an object.
	/// </summary>
	public static class ObjectImpl
	{
		/// <summary>
		/// Implements operator== through Equals, treating two nulls as equal.
		/// </summary>
		public static bool OperatorEquality<T>(T left, T right) where T : class, IEquatable<T>
		{
			return ReferenceEquals(left, right) || (left != null && left.Equals(right));
		}
	}
}
