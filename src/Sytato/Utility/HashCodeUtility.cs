/*
 * Combines hash codes by starting at 17 and, for each code, multiplying by 31 and adding it, with
 * overflow wrapping.
 */
namespace Sytato.Utility
{
	public static class HashCodeUtility
	{
		public static int CombineHashCodes(params int[] anHashCodes)
		{
			int nHash = 17;
			foreach (int nHashCode in anHashCodes)
				nHash = unchecked(nHash * 31 + nHashCode);
			return nHash;
		}
	}
}
