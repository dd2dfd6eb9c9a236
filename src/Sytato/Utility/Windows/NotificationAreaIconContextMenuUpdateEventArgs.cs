using System;

namespace Sytato.Utility.Windows
{
	/// <summary>
	/// The state of one context menu item, handed to its update callback just before the menu opens.
	/// </summary>
	public class NotificationAreaIconContextMenuUpdateEventArgs : EventArgs
	{
		public NotificationAreaIconContextMenuUpdateEventArgs(bool bChecked, bool bDefault)
		{
			IsChecked = bChecked;
			IsDefault = bDefault;
		}

		/// <summary>Whether the item shows a check mark.</summary>
		public bool IsChecked { get; set; }

		/// <summary>Whether the item is the default one, shown in bold.</summary>
		public bool IsDefault { get; set; }
	}
}
