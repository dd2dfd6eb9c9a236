using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Sytato.Utility.Windows
{
	/// <summary>
	/// A notification area (tray) icon with a context menu whose items can update themselves before it opens.
	/// </summary>
	public sealed class NotificationAreaIcon : IDisposable
	{
		private readonly NotifyIcon m_notifyIcon = new NotifyIcon();
		private readonly ContextMenuStrip m_menu = new ContextMenuStrip();
		private EventHandler m_handlerBalloonClicked;

		public NotificationAreaIcon()
		{
			m_notifyIcon.ContextMenuStrip = m_menu;
			m_notifyIcon.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) SingleClick?.Invoke(this, EventArgs.Empty); };
			m_notifyIcon.MouseDoubleClick += (sender, e) => { if (e.Button == MouseButtons.Left) DoubleClick?.Invoke(this, EventArgs.Empty); };
			m_notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
			m_menu.Opening += Menu_Opening;
		}

		/// <summary>Raised on a left click.</summary>
		public event EventHandler SingleClick;

		/// <summary>Raised on a left double click.</summary>
		public event EventHandler DoubleClick;

		public Icon Icon
		{
			get { return m_notifyIcon.Icon; }
			set { m_notifyIcon.Icon = value; }
		}

		public string ToolTipText
		{
			get { return m_notifyIcon.Text; }
			set { m_notifyIcon.Text = value; }
		}

		/// <summary>
		/// An update callback that makes its item the menu's default (bold) item.
		/// </summary>
		public static void DefaultMenuItemUpdate(object sender, NotificationAreaIconContextMenuUpdateEventArgs e)
		{
			e.IsDefault = true;
		}

		/// <summary>
		/// Adds a menu item; update, when given, runs each time before the menu opens and sets the item's state.
		/// </summary>
		public void AddContextMenuItem(string strText, EventHandler click, EventHandler<NotificationAreaIconContextMenuUpdateEventArgs> update = null)
		{
			m_menu.Items.Add(new ToolStripMenuItem(strText, null, click) { Tag = update });
		}

		public void AddContextMenuSeparator()
		{
			m_menu.Items.Add(new ToolStripSeparator());
		}

		public void Show()
		{
			m_notifyIcon.Visible = true;
		}

		/// <summary>
		/// Shows a balloon tip; clicked runs (once) when this balloon is clicked.
		/// </summary>
		public void ShowBalloonTip(ToolTipIcon icon, string strTitle, string strText, TimeSpan tsTimeout, EventHandler clicked)
		{
			m_handlerBalloonClicked = clicked;
			m_notifyIcon.ShowBalloonTip((int)tsTimeout.TotalMilliseconds, strTitle, strText, icon);
		}

		public void Dispose()
		{
			m_notifyIcon.Visible = false;
			m_notifyIcon.Dispose();
			m_menu.Dispose();
		}

		private void Menu_Opening(object sender, CancelEventArgs e)
		{
			foreach (ToolStripItem item in m_menu.Items)
			{
				ToolStripMenuItem menuItem = item as ToolStripMenuItem;
				EventHandler<NotificationAreaIconContextMenuUpdateEventArgs> update = item.Tag as EventHandler<NotificationAreaIconContextMenuUpdateEventArgs>;
				if (menuItem == null || update == null)
					continue;
				NotificationAreaIconContextMenuUpdateEventArgs args = new NotificationAreaIconContextMenuUpdateEventArgs(menuItem.Checked, menuItem.Font.Bold);
				update(this, args);
				menuItem.Checked = args.IsChecked;
				if (args.IsDefault != menuItem.Font.Bold)
					menuItem.Font = new Font(menuItem.Font, args.IsDefault ? FontStyle.Bold : FontStyle.Regular);
			}
		}

		private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			EventHandler handler = m_handlerBalloonClicked;
			m_handlerBalloonClicked = null;
			handler?.Invoke(this, e);
		}
	}
}
