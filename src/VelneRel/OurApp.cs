/*
 * Application class that owns the shared model, a work-item thread pool and the notification-area
 * icon, and decides when the main and reminder windows exist. Main installs an unhandled-exception
 * logger and hands control to a single-instance manager. The first instance builds and runs
 * OurApp, while later launches only bring the main window forward. OnStartup initializes the
 * model, loads settings, logs in and builds the tray menu. Because shutdown is explicit, the app
 * keeps living in the tray after its windows close and ends only through Shutdown. Window fields
 * are set to null in their Closing handlers, so the next activation builds a fresh window.
 */
namespace VelneRel
{
    using Sytato.Utility;
    using Sytato.Utility.Windows;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using Sytato.Utility.Threading;

    internal sealed partial class OurApp : Application
    {
        private ReminderWindow m_winReminder;
        private MainWindow m_winMain;
        /// <summary>
        /// The pending one-hour reminder scheduled by ReadLater, or null when none is scheduled.
        /// </summary>
        private DispatcherCaller m_callerReadLater;
        private AppModel m_model;
        private NotificationAreaIcon m_notification;
        private WorkItemThreadPool m_threadpool;
        private static readonly Logger Log = LogManager.GetLogger("OurApp");
        private string m_strShortcutPath;
        /// <summary>
        /// Mirrors whether the startup shortcut file exists. UpdateRunsOnStartup sets it from the
        /// file system.
        /// </summary>
        private bool m_bRunsOnStartup;
        private bool m_bStartHidden;
        /// <summary>
        /// Limits the close-to-tray balloon tip to once per process run.
        /// </summary>
        private bool m_bBalloonTipShownThisSession;

        public OurApp(ReadOnlyCollection<string> listArgs)
        {
            this.m_threadpool = new WorkItemThreadPool();
            this.m_model = new AppModel();
            this.m_notification = new NotificationAreaIcon();
            // Run-on-startup is a shortcut in the user's Startup folder, named after the
            // application title.
            this.m_strShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), OurResources.ApplicationTitle + ".lnk");
            CommandLineArguments arguments = new CommandLineArguments(listArgs);
            // The startup shortcut passes /startup, so a launch at sign-in starts hidden in the
            // tray.
            if (arguments.Startup)
            {
                this.m_bStartHidden = true;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Debug("Exiting application.");
            // Settings are saved first, while the model still exists to supply the comments-pane
            // state.
            VelneRel.Properties.Settings.Default.LastAppRunTime = DateTime.Now;
            VelneRel.Properties.Settings.Default.CommentsPaneOpen = this.m_model.IsCommentsPaneOpen;
            VelneRel.Properties.Settings.Default.Save();
            base.OnExit(e);
            // Queued work is cancelled, the user is logged out with an empty callback, and the
            // icon is removed before the dispatcher shuts down. The pool then gets up to five
            // seconds to finish before the model is disposed.
            this.m_threadpool.CancelAll();
            this.m_model.LogOutUser(() => {});
            this.m_notification.Dispose();
            this.m_notification = null;
            this.Dispatcher.InvokeShutdown();
            this.m_threadpool.WaitForAll(TimeSpan.FromSeconds(5.0));
            this.m_threadpool = null;
            this.m_model.Dispose();
            this.m_model = null;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.m_model.Initialize();
            // The model's reminder and done-reading events drive the reminder window and the
            // pending read-later caller.
            this.m_model.ReminderToRead += new EventHandler<ReminderToReadEventArgs>(this.Model_ReminderToRead);
            this.m_model.DoneReading += new EventHandler(this.Model_DoneReading);
            this.UpdateRunsOnStartup();
            // The upgrade runs only once: clearing and saving the flag stops it from running on
            // later starts.
            if (VelneRel.Properties.Settings.Default.UpgradeRequired)
            {
                Log.Debug("Upgrading settings.");
                VelneRel.Properties.Settings.Default.Upgrade();
                VelneRel.Properties.Settings.Default.UpgradeRequired = false;
                VelneRel.Properties.Settings.Default.Save();
            }
            // These values are read after the upgrade step, so they come from the upgraded
            // settings.
            this.m_model.SetLastAppRunTime(VelneRel.Properties.Settings.Default.LastAppRunTime);
            this.m_model.IsCommentsPaneOpen = VelneRel.Properties.Settings.Default.CommentsPaneOpen;
            this.LoginCurrentUser();
            // With explicit shutdown, closing the main window leaves the app running in the
            // notification area.
            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            this.m_notification.Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("Images\\Tray.ico", UriKind.Relative)).Stream);
            this.m_notification.ToolTipText = OurResources.ApplicationTitle;
            // A single click, a double click and the Open menu item all activate the main window.
            this.m_notification.SingleClick += (sender, args) => Current.ActivateMainWindow();
            this.m_notification.DoubleClick += (sender, args) => Current.ActivateMainWindow();
            this.m_notification.AddContextMenuItem(OurResources.NotifyIconOpen, (sender, args) => Current.ActivateMainWindow(), NotificationAreaIcon.DefaultMenuItemUpdate);
            this.m_notification.AddContextMenuSeparator();
            // When the menu asks for an update, RunOnStartup_Update sets this item's check mark
            // from m_bRunsOnStartup.
            this.m_notification.AddContextMenuItem(OurResources.NotifyIconRunOnStartup, (sender, args) => Current.ToggleRunOnStartup(), this.RunOnStartup_Update);
            this.m_notification.AddContextMenuSeparator();
            this.m_notification.AddContextMenuItem(OurResources.NotifyIconExit, (sender, args) => Current.Shutdown());
            this.m_notification.Show();
            // A /startup launch shows only the tray icon until the user opens the window.
            if (!this.m_bStartHidden)
            {
                this.ActivateMainWindow();
            }
        }

        public void ActivateReminderWindow(ReminderModel model)
        {
            // No reminder is shown while one is already visible or while the main window is the
            // active window.
            if (((this.m_winReminder != null) && this.m_winReminder.IsVisible) || ((this.m_winMain != null) && this.m_winMain.IsActive))
            {
                return;
            }
            Log.Debug("Activating reminder window.");
            // DataContext is set only when the window is created.
            if (this.m_winReminder == null)
            {
                this.m_winReminder = new ReminderWindow();
                this.m_winReminder.Closing += new CancelEventHandler(this.ReminderWindow_Closing);
                this.m_winReminder.DataContext = model;
            }
            // Show, restore and Activate are applied in turn, so a hidden, minimized or background
            // window ends up in front.
            if (this.m_winReminder.Visibility != Visibility.Visible)
            {
                this.m_winReminder.Show();
            }
            if (this.m_winReminder.WindowState == WindowState.Minimized)
            {
                this.m_winReminder.WindowState = WindowState.Normal;
            }
            this.m_winReminder.Activate();
        }

        public void ActivateMainWindow()
        {
            Log.Debug("Activating main window.");
            // A closed window is not reopened. MainWindow_Closing clears this field, so a new
            // window is built here.
            if (this.m_winMain == null)
            {
                this.m_winMain = new MainWindow();
                this.m_winMain.DataContext = this.m_model;
                this.m_winMain.Closing += new CancelEventHandler(this.MainWindow_Closing);
            }
            if (this.m_winMain.Visibility != Visibility.Visible)
            {
                this.m_winMain.Show();
            }
            if (this.m_winMain.WindowState == WindowState.Minimized)
            {
                this.m_winMain.WindowState = WindowState.Normal;
            }
            this.m_winMain.Activate();
            Log.Debug("Finished activating main window.");
        }

        /// <summary>
        /// Only logs the message and the assembly version. Nothing else is done with the exception
        /// here.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string strMessage;
            // ExceptionObject need not be an Exception. In that case the string form of the event
            // args is logged instead.
            if (e.ExceptionObject is Exception)
            {
                strMessage = ((Exception) e.ExceptionObject).Message;
            }
            else
            {
                strMessage = e.ToString();
            }
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            Log.Error("An unhandled exception was thrown for version {0}. {1}", version, strMessage);
        }

        internal void LoginCurrentUser()
        {
            // Auto-login reuses the saved name and the password that was stored already protected.
            // Otherwise a guest session starts.
            if (VelneRel.Properties.Settings.Default.AutoLoginUser)
            {
                this.m_model.LogInUser(VelneRel.Properties.Settings.Default.UserName, VelneRel.Properties.Settings.Default.UserPassword, null);
            }
            else
            {
                this.m_model.LoginGuestUser();
            }
        }

        /// <summary>
        /// Each call cancels the previous pending caller, so only the latest one-hour callback
        /// fires. The callback clears the field after showing the reminder, so a later
        /// DoneReading has nothing to cancel.
        /// </summary>
        internal void ReadLater(ReminderModel model)
        {
            this.CancelReadLaterCaller();
            this.m_callerReadLater = new DispatcherCaller(TimeSpan.FromHours(1.0), delegate {
                Current.ActivateReminderWindow(model);
                this.CancelReadLaterCaller();
            });
            // For example, calling ReadLater at 9:00 and again at 9:30 leaves a single reminder,
            // due at 10:30.
            this.m_callerReadLater.CallSoon();
        }

        private void CancelReadLaterCaller()
        {
            if (this.m_callerReadLater != null)
            {
                this.m_callerReadLater.Cancel();
                this.m_callerReadLater = null;
            }
        }

        private void DisableBalloonTip()
        {
            // Saves the opt-out, so the balloon tip is not shown in later sessions either.
            VelneRel.Properties.Settings.Default.BalloonTipEnabled = false;
            VelneRel.Properties.Settings.Default.Save();
        }

        [STAThread]
        public static void Main(string[] astrArgs)
        {
            Log.Info("Starting application (version {0}).", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OurApp.CurrentDomain_UnhandledException);
            try
            {
                // With IsSingleInstance set, a second launch signals the first instance through
                // OnStartupNextInstance instead of creating another OurApp.
                SingleInstanceManager manager = new SingleInstanceManager();
                manager.Run(astrArgs);
            }
            catch (ConfigurationException exception)
            {
                // On a configuration error, the settings file named by the first exception in the
                // chain that carries a filename is deleted. Any failure while doing this is
                // ignored, and a message box then reports the error.
                try
                {
                    string filename = exception.Filename;
                    // The loop walks inner ConfigurationExceptions until one names a file. If none
                    // does, File.Exists returns false for the null or empty name, and nothing is
                    // deleted.
                    while (string.IsNullOrEmpty(filename) && (exception.InnerException is ConfigurationException))
                    {
                        exception = exception.InnerException as ConfigurationException;
                        filename = exception.Filename;
                    }
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
                catch
                {
                }
                System.Windows.Forms.MessageBox.Show(OurResources.ApplicationConfigurationError, OurResources.ApplicationTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Unhooks and forgets the window. The app stays alive in the tray.
            this.m_winMain.Closing -= new CancelEventHandler(this.MainWindow_Closing);
            this.m_winMain = null;
            // The balloon tip shows on the first close in a session, and only while it is enabled
            // in settings. The delegate passed along with it turns that setting off.
            if (!this.m_bBalloonTipShownThisSession && VelneRel.Properties.Settings.Default.BalloonTipEnabled)
            {
                this.m_notification.ShowBalloonTip(System.Windows.Forms.ToolTipIcon.Info, OurResources.ApplicationTitle, OurResources.BalloonText, TimeSpan.FromSeconds(10.0), delegate (object tipSender, EventArgs args) {
                    Current.DisableBalloonTip();
                });
                this.m_bBalloonTipShownThisSession = true;
            }
            // A full garbage collection is requested two seconds later, so memory held by the
            // closed, now unreferenced window can be reclaimed.
            DispatcherUtility.CallSoon(TimeSpan.FromSeconds(2.0), GC.Collect);
        }

        private void Model_DoneReading(object sender, EventArgs e)
        {
            // Finishing a reading cancels any pending read-later reminder.
            this.CancelReadLaterCaller();
        }

        private void Model_ReminderToRead(object sender, ReminderToReadEventArgs e)
        {
            this.ActivateReminderWindow(new ReminderModel(e.Readings));
        }

        private void ReminderWindow_Closing(object sender, CancelEventArgs e)
        {
            Log.Debug("Closing reminder window.");
            this.m_winReminder.Closing -= new CancelEventHandler(this.ReminderWindow_Closing);
            // Clearing the field lets ActivateReminderWindow build a new window next time.
            this.m_winReminder = null;
        }

        private void RunOnStartup_Update(object sender, NotificationAreaIconContextMenuUpdateEventArgs e)
        {
            e.IsChecked = this.m_bRunsOnStartup;
        }

        private void SetRunsOnStartup(bool bRunsOnStartup)
        {
            try
            {
                if (bRunsOnStartup)
                {
                    // The shortcut targets this assembly with /startup, which the constructor
                    // turns into a hidden start.
                    ShellUtility.CreateShortcut(this.m_strShortcutPath, typeof(OurApp).Assembly.Location, "/startup");
                }
                else
                {
                    File.Delete(this.m_strShortcutPath);
                }
            }
            catch
            {
            }
            // The flag is read again from disk rather than set from the request, so a failed
            // create or delete still leaves it matching the real file.
            this.UpdateRunsOnStartup();
        }

        public void ToggleRunOnStartup()
        {
            Log.Debug("Toggling Runs on startup.");
            this.SetRunsOnStartup(!this.m_bRunsOnStartup);
        }

        private void UpdateRunsOnStartup()
        {
            this.m_bRunsOnStartup = File.Exists(this.m_strShortcutPath);
        }

        public static OurApp Current
        {
            get
            {
                // Casts the WPF current application, which is valid only while OurApp is the
                // running Application.
                return (OurApp) Application.Current;
            }
        }

        public WorkItemThreadPool Work
        {
            get
            {
                return this.m_threadpool;
            }
        }

        public AppModel Model
        {
            get
            {
                return this.m_model;
            }
        }

        private class CommandLineArguments
        {
            public readonly bool Startup;

            public CommandLineArguments(IList<string> listArgs)
            {
                // The match on /startup is exact and case-sensitive.
                this.Startup = listArgs.Contains("/startup");
            }
        }

        private class SingleInstanceManager : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
        {
            public SingleInstanceManager()
            {
                base.IsSingleInstance = true;
            }

            protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
            {
                OurApp.Log.Debug("Creating and initializing OurApp.");
                // The first instance builds and runs the WPF app here. Run blocks until the app
                // exits, and returning false keeps the base class from running its own startup
                // further.
                OurApp app = new OurApp(e.CommandLine);
                app.InitializeComponent();
                app.Run();
                return false;
            }

            protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
            {
                OurApp.Log.Debug("Starting second instance application.");
                base.OnStartupNextInstance(eventArgs);
                // Later launches only activate the main window, and only when BringToForeground is
                // set. Their arguments are not read here.
                if (eventArgs.BringToForeground)
                {
                    OurApp.Current.ActivateMainWindow();
                }
            }
        }
    }
}
