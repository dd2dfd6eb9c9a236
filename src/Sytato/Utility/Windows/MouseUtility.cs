using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Sytato.Utility.Windows
{
	public static class MouseUtility
	{
		/// <summary>
		/// Sets Mouse.OverrideCursor on the dispatcher's thread (callable from any thread); disposing the
		/// result puts the previous override cursor back.
		/// </summary>
		public static IDisposable OverrideCursor(Cursor cursor, Dispatcher dispatcher)
		{
			// Both changes are queued, so they run in order on the dispatcher and a busy or shut down
			// dispatcher cannot block the caller.
			Cursor cursorOld = null;
			dispatcher.BeginInvoke(new Action(() => { cursorOld = Mouse.OverrideCursor; Mouse.OverrideCursor = cursor; }));
			return new CursorRestorer(() => dispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = cursorOld)));
		}

		private sealed class CursorRestorer : IDisposable
		{
			private Action m_actionRestore;

			public CursorRestorer(Action actionRestore)
			{
				m_actionRestore = actionRestore;
			}

			public void Dispose()
			{
				m_actionRestore?.Invoke();
				m_actionRestore = null;
			}
		}
	}
}
