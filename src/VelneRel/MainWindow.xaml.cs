/*
 * Code-behind for the main window. It sends button clicks and text edits to the shared AppModel,
 * reached through OurApp.Current, and updates its own controls when the model's callbacks report
 * back. The login, retry and logout paths also save or clear the cached user name, protected
 * password and auto-login flag in the application settings. The journal scroll viewer is wired to
 * scroll to its bottom whenever entries are added. The window saves its placement when closing and
 * restores it once its native handle exists.
 */
namespace VelneRel
{
    using Sytato.Globalization;
    using Sytato.Utility;
    using Sytato.Utility.Windows;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;

    internal partial class MainWindow : Window
    {
        private static readonly Logger Log = LogManager.GetLogger("MainWindow");
        /// <summary>
        /// Holds the collection-changed listener registered by the most recent viewer load.
        /// CollectionChangedEventManager keeps only weak references to listeners, so this list
        /// keeps the listener alive and lets the next load remove it.
        /// </summary>
        private List<IWeakEventListener> m_listListeners = new List<IWeakEventListener>();
        /// <summary>
        /// The character counter shows only within this many characters of the text box's MaxLength.
        /// </summary>
        private const int c_nRemainingCharLimit = 50;

        public MainWindow()
        {
            this.InitializeComponent();
        }

        private void AddJournalEntryButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Submitting a journal entry.");
            string strEntry = this.AddJournalEntryTextBox.Text;
            // Empty text is ignored, so a blank entry causes no model call and no callback.
            if (!string.IsNullOrEmpty(strEntry))
            {
                // The callback may run after the text box has been edited again. On success it
                // clears the text only while it is still the submitted entry.
                OurApp.Current.Model.AddJournalEntry(this.AddJournalEntryTextBox.Text, delegate (bool bEntryAdded) {
                    // The flag reports whether the model added the entry. Once shown, the failure
                    // text stays visible until a later submission succeeds.
                    if (bEntryAdded)
                    {
                        if (this.AddJournalEntryTextBox.Text == strEntry)
                            this.AddJournalEntryTextBox.Clear();
                        this.FailedEntryTextBlock.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.FailedEntryTextBlock.Visibility = Visibility.Visible;
                    }
                });
            }
        }

        private void AddJournalEntryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int length = this.AddJournalEntryTextBox.Text.Length;
            // For example, with MaxLength 500 the counter appears once the text exceeds 450
            // characters, and at 480 characters it shows 20 remaining.
            if (length > (this.AddJournalEntryTextBox.MaxLength - c_nRemainingCharLimit))
            {
                this.CommentLimitTextBlock.Visibility = Visibility.Visible;
                this.CommentLimitTextBlock.Text = Culture.Current.Format(OurResources.CharactersRemaining, this.AddJournalEntryTextBox.MaxLength - length);
            }
            else
            {
                this.CommentLimitTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        private void ClearKeyboardFocus()
        {
            Log.Debug("Clearing keyboard focus.");
            // Clearing the window's logical focus and then keyboard focus leaves no control
            // focused, such as the password box after login.
            FocusManager.SetFocusedElement(this, null);
            Keyboard.Focus(null);
        }

        private void InstallUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            string strInstallerPath = OurApp.Current.Model.AvailableUpgradeInstallerPath;
            if (strInstallerPath != null)
            {
                Log.Info("'Install Now' clicked; launching {0}", strInstallerPath);
                // The installer is started before the window closes and the app shuts down, so
                // this process exits while the installer keeps running.
                System.Diagnostics.Process.Start(strInstallerPath);
                base.Close();
                // The app's ShutdownMode is OnExplicitShutdown, so closing the window alone would
                // leave the process running in the notification area.
                OurApp.Current.Shutdown();
            }
        }

        private void JournalEntriesScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollViewer viewer = (ScrollViewer) sender;
            // The viewer starts at the newest entry.
            viewer.ScrollToBottom();
            // The listener of an earlier load is removed, so only the loaded viewer follows the list.
            foreach (IWeakEventListener listener in this.m_listListeners)
                System.Collections.Specialized.CollectionChangedEventManager.RemoveListener(OurApp.Current.Model.JournalEntries, listener);
            this.m_listListeners.Clear();
            // Only Add actions scroll the viewer. Removals, resets and moves leave the scroll
            // position alone.
            DelegateWeakEventListener<NotifyCollectionChangedEventArgs> item = new DelegateWeakEventListener<NotifyCollectionChangedEventArgs>((s,changeArgs) => {
                if (changeArgs.Action == NotifyCollectionChangedAction.Add)
                {
                    viewer.ScrollToBottom();
                }
                return true;
            });
            this.m_listListeners.Add(item);
            System.Collections.Specialized.CollectionChangedEventManager.AddListener(OurApp.Current.Model.JournalEntries, item);
        }

        private void LaunchSytatoHyperlink_Click(object sender, RoutedEventArgs e)
        {
            AppModel model = OurApp.Current.Model;
            // Nothing happens unless there is an active reading that has a reference.
            if ((model.ActiveReading != null) && (model.ActiveReading.Reference != null))
            {
                // The reference and the dispatcher are copied into locals, so the work item uses
                // these values and does not touch the model or the window from the pool thread.
                string strReference = model.ActiveReading.Reference;
                Dispatcher dispatcher = this.Dispatcher;
                OurApp.Current.Work.QueueUserWorkItem(delegate (object state) {
                    // Calling AllowSetForegroundWindow with -1 lets any process take the
                    // foreground, so the other application can bring its window forward.
                    UnsafeNativeMethods.AllowSetForegroundWindow(-1);
                    // The app-starting cursor shows for the whole COM lookup and command sequence.
                    // It is restored when the using scope disposes it.
                    using (MouseUtility.OverrideCursor(Cursors.AppStarting, dispatcher))
                    {
                        ILbxWindowState application = null;
                        try
                        {
                            // A running instance is reused. GetActiveObject throws COMException
                            // when none is registered, and that falls through to creating a new
                            // instance.
                            application = (ILbxWindowState) Marshal.GetActiveObject("SytatoDLS.LbxApplication");
                        }
                        catch (COMException)
                        {
                        }
                        if (application == null)
                        {
                            // A new instance is created from its ProgID and made visible before it
                            // is activated.
                            Type typeFromProgID = Type.GetTypeFromProgID("SytatoDLS.LbxApplication");
                            application = (ILbxWindowState) Activator.CreateInstance(typeFromProgID);
                            application.SetState(UtilWindowStateFlags.utilWindowStateVisible, UtilWindowStateFlags.utilWindowStateVisible);
                        }
                        application.SetState(UtilWindowStateFlags.utilWindowStateActive | application.GetState(UtilWindowStateFlags.utilWindowStateMinimized), UtilWindowStateFlags.utilWindowStateActive);
                        // The reference may hold several passages separated by semicolons, and
                        // empty pieces are dropped. For example, "A;;B" gives two segments: the
                        // first command gets "A", and the second gets "A B".
                        string[] astrSegments = strReference.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // No command is sent if the reference holds only semicolons.
                        if (astrSegments.Length > 0)
                        {
                            ((ILbxExecuteCommand) application).ExecuteCommand(string.Format("keylink|ref={0}", astrSegments[0]), IntPtr.Zero);
                            ((ILbxExecuteCommand) application).ExecuteCommand(string.Format("report|name=ReportPassageGuide|action=none|passage={0}", StringUtility.Join(" ", astrSegments)), IntPtr.Zero);
                        }
                    }
                });
            }
        }

        private void LoginFinished(bool bLoginSuccess)
        {
            // Credentials are cached only after a successful login, with the password stored in
            // protected form. Auto-login later passes that same protected value straight to
            // LogInUser.
            if (bLoginSuccess)
            {
                Log.Debug("Caching user credentials.");
                Properties.Settings.Default.UserName = this.UserNameTextBox.Text;
                Properties.Settings.Default.UserPassword = ProtectedDataUtility.Protect(this.UserPasswordBox.Password);
                Properties.Settings.Default.AutoLoginUser = true;
                Properties.Settings.Default.Save();
            }
            this.ClearKeyboardFocus();
            // The password box is cleared whether or not the login succeeded.
            this.UserPasswordBox.Clear();
        }

        private void LogInButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Attempting to log in.");
            // The password is protected before it reaches the model, matching the form in which it
            // is cached for auto-login.
            OurApp.Current.Model.LogInUser(this.UserNameTextBox.Text, ProtectedDataUtility.Protect(this.UserPasswordBox.Password), new Action<bool>(this.LoginFinished));
        }

        private void LogoutFinished()
        {
            // The signing-in text is put back after a 100 ms delay, not at once.
            DispatcherUtility.CallSoon(TimeSpan.FromMilliseconds(100.0), delegate {
                this.SigningInTextBlock.Text = OurResources.SigningIn;
            });
            this.ClearKeyboardFocus();
        }

        private void LogoutUser(object sender, EventArgs e)
        {
            Log.Debug("Logging out the current user.");
            // The journal draft and the status text change before the model call. The saved name,
            // password and auto-login flag are wiped right after the logout starts, regardless of
            // when LogoutFinished runs.
            this.AddJournalEntryTextBox.Clear();
            this.SigningInTextBlock.Text = OurResources.SigningOut;
            OurApp.Current.Model.LogOutUser(new Action(this.LogoutFinished));
            Properties.Settings.Default.UserName = "";
            Properties.Settings.Default.UserPassword = "";
            Properties.Settings.Default.AutoLoginUser = false;
            Properties.Settings.Default.Save();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // The native handle still exists during Closing, so the placement can be read from it.
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            Properties.Settings.Default.WindowPlacement = WindowPlacement.FromWindow(hWnd);
            Properties.Settings.Default.Save();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND first exists here, before the window is shown, so the saved placement is
            // applied before the window first appears.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Any failure reading or applying the saved placement is ignored, and the window keeps
            // its default position.
            try
            {
                WindowPlacement userSetting = Properties.Settings.Default.WindowPlacement;
                if (userSetting != null)
                {
                    userSetting.ApplyToWindow(handle, WindowPlacementFlags.KeepSize);
                }
            }
            catch
            {
            }
        }

        private void ReleaseNotesButton_Click(object sender, RoutedEventArgs e)
        {
            Uri releaseNotesUri = OurApp.Current.Model.AvailableUpgradeReleaseNotesUri;
            if (releaseNotesUri != null)
            {
                System.Diagnostics.Process.Start(releaseNotesUri.ToString());
            }
        }

        private void RetryConnection_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Trying to reconnect.");
            // With auto-login, the stored name and already-protected password are sent again with
            // no callback, so LoginFinished does not save them again. Otherwise the form fields
            // are used, as in LogInButton_Click.
            if (Properties.Settings.Default.AutoLoginUser)
            {
                OurApp.Current.Model.LogInUser(Properties.Settings.Default.UserName, Properties.Settings.Default.UserPassword, null);
            }
            else
            {
                OurApp.Current.Model.LogInUser(this.UserNameTextBox.Text, ProtectedDataUtility.Protect(this.UserPasswordBox.Password), new Action<bool>(this.LoginFinished));
            }
        }

        private void RetryScheduleDownload_Click(object sender, RoutedEventArgs e)
        {
            // Asks the model to download the active schedule again.
            OurApp.Current.Model.UpdateActiveSchedule();
        }
    }
}
