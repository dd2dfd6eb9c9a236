using System;

namespace Sytato.Utility.Windows
{
	public static class DispatcherUtility
	{
		/// <summary>
		/// Runs the action once on the current thread's dispatcher after the delay.
		/// </summary>
		public static void CallSoon(TimeSpan tsDelay, Action action)
		{
			new DispatcherCaller(tsDelay, action).CallSoon();
		}
	}
}
