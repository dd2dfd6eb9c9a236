using System;

namespace Sytato.Utility
{
	public static class DisposableUtility
	{
		/// <summary>
		/// Disposes the object (if any) and sets the reference to null.
		/// </summary>
		public static void Dispose<T>(ref T obj) where T : class, IDisposable
		{
			T objOld = obj;
			obj = null;
			if (objOld != null)
				objOld.Dispose();
		}
	}
}
