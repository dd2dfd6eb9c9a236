using System;
using System.Windows;

namespace Sytato.Utility.Windows
{
	/// <summary>
	/// A weak event listener that hands each event to a delegate. The weak event manager holds it only
	/// weakly, so its owner must keep a reference to it.
	/// </summary>
	public sealed class DelegateWeakEventListener<TArgs> : IWeakEventListener
		where TArgs : EventArgs
	{
		private readonly Func<object, TArgs, bool> m_fnReceive;

		public DelegateWeakEventListener(Func<object, TArgs, bool> fnReceive)
		{
			m_fnReceive = fnReceive;
		}

		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			return m_fnReceive(sender, (TArgs)e);
		}
	}
}
