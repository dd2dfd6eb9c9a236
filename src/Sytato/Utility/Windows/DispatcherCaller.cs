using System;
using System.Windows.Threading;

namespace Sytato.Utility.Windows
{
	/// <summary>
	/// Calls an action once on the dispatcher of the thread that created the caller, a delay after
	/// CallSoon; Cancel drops a pending call.
	/// </summary>
	public sealed class DispatcherCaller
	{
		private readonly DispatcherTimer m_timer;
		private readonly Action m_action;

		public DispatcherCaller(TimeSpan tsDelay, Action action)
		{
			m_action = action;
			m_timer = new DispatcherTimer { Interval = tsDelay };
			m_timer.Tick += Timer_Tick;
		}

		/// <summary>
		/// Starts the delay, or starts it again when a call is already pending.
		/// </summary>
		public void CallSoon()
		{
			m_timer.Stop();
			m_timer.Start();
		}

		public void Cancel()
		{
			m_timer.Stop();
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			m_timer.Stop();
			m_action();
		}
	}
}
