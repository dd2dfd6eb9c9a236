/*
 * Holds the state the windows bind to and moves service access onto a serialized background queue.
 * Public members capture what they need and hand a piece of work to QueueWork. RunWork then runs
 * each piece in turn on the WorkItemThreadPool, under m_lockWork, so queued service calls never
 * overlap and Dispose can wait for them. Results come back by setting properties; their change
 * notifications, like the events, are sent through Post to the SynchronizationContext captured in
 * Initialize. Initialize must run first, on the UI thread. It creates the cache folder, the
 * service, the download client and the refresh timer, and it hooks the service events that reload
 * schedules, settings and upgrade info.
 */
namespace VelneRel
{
    using NLog;
    using Sytato.Globalization;
    using Sytato.Utility.Threading;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml;
    using VelneRel.Data;
    using VelneRel.SmartClient;

    /// <summary>
    /// What the windows show and do: the signed-in user, the active schedule, version and reading, the journal,
    /// the readers, the advertisement, upgrades and reminders. Service calls run on the model's own thread pool;
    /// their results reach the UI through the SynchronizationContext found in Initialize.
    /// </summary>
    internal sealed class AppModel : INotifyPropertyChanged, IDisposable
    {
        private static readonly Logger Log = LogManager.GetLogger("AppModel");
        private const string c_strGuestUserName = "Guest";
        private const string c_strCacheFolderName = "VelneRel";
        private const string c_strReadingFormat = "xaml-flow-doc";
        private const string c_strAdvertisementFormat = "xaml";
        /// <summary>
        /// At most this many journal entries, all from the last month, are loaded.
        /// </summary>
        private const int c_nMaxJournalEntries = 50;
        /// <summary>
        /// This is the period of the refresh timer; its first tick also comes one interval after
        /// Initialize, not at once.
        /// </summary>
        private static readonly TimeSpan c_tsRefreshInterval = TimeSpan.FromMinutes(15.0);

        /// <summary>
        /// Only RunWork is queued on this pool, and QueueWork starts at most one RunWork at a time.
        /// </summary>
        private readonly WorkItemThreadPool m_threadpool = new WorkItemThreadPool();
        /// <summary>
        /// This lock is held while a piece of work runs and while Dispose releases the user and the
        /// service, so neither is disposed under running work.
        /// </summary>
        private readonly object m_lockWork = new object();
        /// <summary>
        /// Holds the pending work. The piece at the head stays queued while it runs, so a non-empty
        /// queue means a runner is already active.
        /// </summary>
        private readonly Queue<Action> m_queueWork = new Queue<Action>();
        private readonly ObservableCollection<JournalEntry> m_collJournalEntries = new ObservableCollection<JournalEntry>();
        /// <summary>
        /// Holds the GetReminderKey keys of readings already reminded or read in this run. It is
        /// guarded by its own lock.
        /// </summary>
        private readonly HashSet<string> m_setReminded = new HashSet<string>();
        /// <summary>
        /// When Initialize runs on a thread without a context, this is null, and Post then runs
        /// actions inline.
        /// </summary>
        private SynchronizationContext m_context;
        private ReadingsService m_service;
        private BitsClient m_bits;
        private Timer m_timerRefresh;
        private UserToken m_user;
        private string m_strCacheFolder;
        private DateTime m_dtLastAppRunTime;
        /// <summary>
        /// Starts true, so the UI shows the guest state until a sign-in reports otherwise.
        /// </summary>
        private bool m_bIsGuestUser = true;
        private bool m_bIsCommentsPaneOpen;
        private ReadOnlyCollection<ScheduleInfo> m_collSchedules;
        private ScheduleInfo m_scheduleActive;
        private ReadOnlyCollection<VersionInfo> m_collVersions;
        private VersionInfo m_versionActive;
        private ReadingInfo m_readingActive;
        private string m_strActiveReadingContent;
        private ScheduleReaders m_readers;
        private string m_strAdvertisement;
        private string m_strAvailableUpgradeInstallerPath;
        private Uri m_uriAvailableUpgradeReleaseNotes;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<ReminderToReadEventArgs> ReminderToRead;
        public event EventHandler DoneReading;

        public void Initialize()
        {
            m_context = SynchronizationContext.Current;
            m_strCacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), c_strCacheFolderName);
            Directory.CreateDirectory(m_strCacheFolder);
            var service = new SmartClientReadingsService(m_strCacheFolder, Properties.Settings.Default.ServiceUrl);
            // Unlike the public methods, these handlers call the loaders directly rather than
            // through QueueWork.
            service.AvailableSchedulesChanged += (sender, e) => LoadSchedules(e.Schedules);
            service.AvailableVersionsChanged += (sender, e) => LoadActiveSchedule();
            service.UserSettingsChanged += (sender, e) => LoadActiveSchedule();
            service.ClientUpgradeInfoChanged += (sender, e) => StartUpgrade(e.Info);
            m_service = service;
            m_bits = new BitsClient(Path.Combine(m_strCacheFolder, "Downloads"));
            m_bits.DownloadCompleted += Bits_DownloadCompleted;
            // The timer callback runs on a pool thread. Refresh only queues work, so it needs no
            // UI thread.
            m_timerRefresh = new Timer(state => Refresh(), null, c_tsRefreshInterval, c_tsRefreshInterval);
        }

        public bool IsGuestUser
        {
            get { return m_bIsGuestUser; }
            private set { SetField(ref m_bIsGuestUser, value, "IsGuestUser"); }
        }

        public bool IsCommentsPaneOpen
        {
            get { return m_bIsCommentsPaneOpen; }
            set { SetField(ref m_bIsCommentsPaneOpen, value, "IsCommentsPaneOpen"); }
        }

        /// <summary>
        /// The time of day from which due readings are reminded.
        /// </summary>
        public TimeSpan ReminderTime
        {
            // The value is stored in application settings. Setting it does not itself check
            // reminders again.
            get { return Properties.Settings.Default.ReminderTime; }
            set
            {
                Properties.Settings.Default.ReminderTime = value;
                RaisePropertyChanged("ReminderTime");
            }
        }

        public IEnumerable<TimeSpan> ReminderTimes
        {
            // The choices are the whole hours from 0:00 through 23:00.
            get { return Enumerable.Range(0, 24).Select(nHour => TimeSpan.FromHours(nHour)); }
        }

        public ReadOnlyCollection<ScheduleInfo> Schedules
        {
            get { return m_collSchedules; }
            private set { SetField(ref m_collSchedules, value, "Schedules"); }
        }

        /// <summary>
        /// The schedule being read; choosing another loads its versions, readings and journal.
        /// </summary>
        public ScheduleInfo ActiveSchedule
        {
            get { return m_scheduleActive; }
            set
            {
                // A null value and the current schedule are ignored. Otherwise the field is set at
                // once for the UI, and the reload runs later on the work queue.
                if (value != null && value != m_scheduleActive)
                {
                    SetField(ref m_scheduleActive, value, "ActiveSchedule");
                    UpdateActiveSchedule();
                }
            }
        }

        public ReadOnlyCollection<VersionInfo> Versions
        {
            get { return m_collVersions; }
            private set { SetField(ref m_collVersions, value, "Versions"); }
        }

        /// <summary>
        /// The version the reading is shown in; choosing another saves it in the user's settings.
        /// </summary>
        public VersionInfo ActiveVersion
        {
            get { return m_versionActive; }
            set
            {
                if (value != null && value != m_versionActive)
                {
                    SetField(ref m_versionActive, value, "ActiveVersion");
                    QueueWork(() =>
                    {
                        // The field is set again inside the work, because a LoadActiveSchedule
                        // queued earlier may have replaced it in the meantime. The work then saves
                        // the name with the current time and reloads the content.
                        m_versionActive = value;
                        m_service.UpdateUserSettings(m_user, new StockUserSettings(value.Name, DateTime.UtcNow));
                        LoadActiveReadingContent();
                    });
                }
            }
        }

        public ReadingInfo ActiveReading
        {
            get { return m_readingActive; }
            private set { SetField(ref m_readingActive, value, "ActiveReading"); }
        }

        /// <summary>
        /// The active reading in the active version as a XAML flow document.
        /// </summary>
        public string ActiveReadingContent
        {
            get { return m_strActiveReadingContent; }
            private set { SetField(ref m_strActiveReadingContent, value, "ActiveReadingContent"); }
        }

        public ObservableCollection<JournalEntry> JournalEntries
        {
            get { return m_collJournalEntries; }
        }

        public ScheduleReaders ScheduleReaders
        {
            get { return m_readers; }
            private set { SetField(ref m_readers, value, "ScheduleReaders"); }
        }

        public string Advertisement
        {
            get { return m_strAdvertisement; }
            private set { SetField(ref m_strAdvertisement, value, "Advertisement"); }
        }

        /// <summary>
        /// The downloaded installer of a newer client, or null.
        /// </summary>
        public string AvailableUpgradeInstallerPath
        {
            get { return m_strAvailableUpgradeInstallerPath; }
            private set { SetField(ref m_strAvailableUpgradeInstallerPath, value, "AvailableUpgradeInstallerPath"); }
        }

        public Uri AvailableUpgradeReleaseNotesUri
        {
            get { return m_uriAvailableUpgradeReleaseNotes; }
            private set { SetField(ref m_uriAvailableUpgradeReleaseNotes, value, "AvailableUpgradeReleaseNotesUri"); }
        }

        /// <summary>
        /// Readings whose reminder time passed before this time were reminded in an earlier run.
        /// </summary>
        public void SetLastAppRunTime(DateTime dtLastAppRunTime)
        {
            m_dtLastAppRunTime = dtLastAppRunTime;
        }

        public void LoginGuestUser()
        {
            // The guest signs in with an empty password and no callback.
            LogInUser(c_strGuestUserName, "", null);
        }

        /// <summary>
        /// Signs in with a password in the form ProtectedDataUtility.Protect returns. The callback gets false when
        /// the password is wrong or neither the service nor the cache can sign the user in; the signed-in user then
        /// stays (or, when there is none, the guest is signed in).
        /// </summary>
        public void LogInUser(string strUserName, string strProtectedPassword, Action<bool> callback)
        {
            QueueWork(() =>
            {
                UserToken user = null;
                try
                {
                    // Only the two exceptions below count as a refused sign-in. Any other
                    // exception reaches RunWork, which logs it, and the callback is then not
                    // called.
                    user = m_service.GetUserToken(strUserName, strProtectedPassword);
                }
                catch (InvalidUserNameOrPasswordException e)
                {
                    Log.Info("Log in of {0} refused: {1}", strUserName, e.Message);
                }
                catch (InvalidOperationException e)
                {
                    Log.Info("Log in of {0} failed: {1}", strUserName, e.Message);
                }
                // When no token came back, the guest is signed in only if nobody is signed in yet
                // and the refused name was not the guest itself. Otherwise the current user stays.
                if (user == null && m_user == null && strUserName != c_strGuestUserName)
                    SignIn(m_service.GetUserToken(c_strGuestUserName, ""));
                else if (user != null)
                    SignIn(user);
                // The callback runs on the UI context and gets true only when the requested user
                // signed in.
                if (callback != null)
                    Post(() => callback(user != null));
            });
        }

        /// <summary>
        /// Signs the user out; the guest is signed in instead.
        /// </summary>
        public void LogOutUser(Action callback)
        {
            QueueWork(() =>
            {
                // SignIn disposes the token of the previous user.
                SignIn(m_service.GetUserToken(c_strGuestUserName, ""));
                Post(callback);
            });
        }

        /// <summary>
        /// Loads the active schedule's versions, readings, journal and readers again.
        /// </summary>
        public void UpdateActiveSchedule()
        {
            QueueWork(LoadActiveSchedule);
        }

        /// <summary>
        /// Marks the active reading as read (offline it is uploaded at the next connection) and raises DoneReading.
        /// </summary>
        public void DoneReadingActiveReading()
        {
            // The reading is read on the caller's thread, so the work marks the reading that was
            // active when asked, even if it changes before the work runs.
            ReadingInfo reading = m_readingActive;
            if (reading == null)
                return;
            QueueWork(() =>
            {
                m_service.MarkReadingAsReadForUser(m_user, reading.ScheduleId, reading.StartTime);
                lock (m_setReminded)
                    m_setReminded.Add(GetReminderKey(reading));
                Post(() => RaiseEvent(DoneReading, EventArgs.Empty));
                // The readers are reloaded after DoneReading is posted, so they may reach the UI a
                // moment later.
                ScheduleReaders = m_service.GetScheduleReaders(m_user, reading.ScheduleId);
            });
        }

        /// <summary>
        /// Adds a journal entry to the active schedule; the callback gets whether it was added.
        /// </summary>
        public void AddJournalEntry(string strText, Action<bool> callback)
        {
            // The schedule is captured now, so the entry goes to the schedule that was active when
            // the call was made.
            ScheduleInfo schedule = m_scheduleActive;
            QueueWork(() =>
            {
                bool bAdded = false;
                try
                {
                    // A null schedule or empty text leaves bAdded false without calling the
                    // service.
                    if (schedule != null && !String.IsNullOrEmpty(strText))
                    {
                        m_service.AddJournalEntry(m_user, schedule.Id, strText);
                        bAdded = true;
                        // bAdded is already true at this point, so a failing reload is logged but
                        // still reports the entry as added.
                        LoadJournalEntries(schedule);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to add a journal entry: {0}", e.Message);
                }
                // The callback is called without a null check, so callers must always pass one.
                Post(() => callback(bAdded));
            });
        }

        /// <summary>
        /// Updates the cached data from the service and reminds of due readings; runs periodically.
        /// </summary>
        public void Refresh()
        {
            QueueWork(() =>
            {
                // The service refresh uses the current UI culture, and reminders are checked after
                // it.
                m_service.Refresh(m_user, Culture.Current);
                CheckReminders();
            });
        }

        public void Dispose()
        {
            // The timer is stopped first, so no new Refresh is queued. Running work then gets up
            // to five seconds to finish.
            Sytato.Utility.DisposableUtility.Dispose(ref m_timerRefresh);
            m_threadpool.WaitForAll(TimeSpan.FromSeconds(5.0));
            // Taking m_lockWork waits for any piece of work still running. Once the service is
            // null, RunWork skips any work still queued.
            lock (m_lockWork)
            {
                Sytato.Utility.DisposableUtility.Dispose(ref m_user);
                Sytato.Utility.DisposableUtility.Dispose(ref m_service);
            }
        }

        private void SignIn(UserToken user)
        {
            // The new token is stored before the old one is disposed, so m_user never refers to a
            // disposed token.
            UserToken userOld = m_user;
            m_user = user;
            if (userOld != null)
                userOld.Dispose();
            // IsGuestUser is set on the UI context. The calls below reload the schedules, the
            // advertisement, the upgrade info and the reminders for the new user.
            Post(() => IsGuestUser = user.IsGuest);
            LoadSchedules(m_service.GetAvailableSchedules(user, Culture.Current));
            Advertisement = ReadToString(m_service.GetActiveAdvertisement(user, Culture.Current, c_strAdvertisementFormat));
            StartUpgrade(m_service.GetClientUpgradeInfo(user));
            CheckReminders();
        }

        private void LoadSchedules(AvailableSchedules schedules)
        {
            // The active schedule is kept by id if the new list still has it, or else the first
            // subscribed one, or else the first. For example, if old id 7 is missing and the list
            // holds 3 and a subscribed 5, the result is 5.
            ScheduleInfo scheduleOld = m_scheduleActive;
            ScheduleInfo schedule = null;
            if (scheduleOld != null)
                schedule = schedules.Schedules.FirstOrDefault(info => info.Id == scheduleOld.Id);
            if (schedule == null)
                schedule = schedules.Schedules.FirstOrDefault(info => info.IsSubscribed) ?? schedules.Schedules.FirstOrDefault();
            Schedules = schedules.Schedules;
            // SetField is used instead of the ActiveSchedule setter, so the load below runs here
            // rather than being queued again. The schedule may be null.
            SetField(ref m_scheduleActive, schedule, "ActiveSchedule");
            LoadActiveSchedule();
        }

        private void LoadActiveSchedule()
        {
            ScheduleInfo schedule = m_scheduleActive;
            if (schedule == null)
                return;
            AvailableVersions versions = m_service.GetAvailableVersions(m_user, Culture.Current, schedule.Id);
            UserSettings settings = m_service.GetUserSettings(m_user);
            Versions = versions.Versions;
            // The version named in the user's settings is chosen if it is offered, and otherwise
            // the first version.
            SetField(ref m_versionActive, versions.Versions.FirstOrDefault(info => info.Name == settings.ActiveVersionName) ?? versions.Versions.FirstOrDefault(), "ActiveVersion");
            DateTime dtNow = DateTime.UtcNow;
            ReadOnlyCollection<ReadingInfo> readings = m_service.GetActiveReadings(m_user, Culture.Current, schedule.Id);
            // The active reading is the latest one that has already started, or else the first one
            // listed. For example, with starts on day 1, day 8 and day 15, day 10 gives the
            // reading of day 8.
            ActiveReading = readings.Where(info => info.StartTime <= dtNow).OrderBy(info => info.StartTime).LastOrDefault() ?? readings.FirstOrDefault();
            LoadActiveReadingContent();
            LoadJournalEntries(schedule);
            ScheduleReaders = m_service.GetScheduleReaders(m_user, schedule.Id);
        }

        private void LoadActiveReadingContent()
        {
            ReadingInfo reading = m_readingActive;
            VersionInfo version = m_versionActive;
            // The content is null when either the reading or the version is missing.
            ActiveReadingContent = reading == null || version == null ? null :
                ReadToString(m_service.GetReadingContent(m_user, reading.ScheduleId, version.Id, reading.StartTime, c_strReadingFormat));
        }

        private void LoadJournalEntries(ScheduleInfo schedule)
        {
            // Only entries from the last month are requested, up to c_nMaxJournalEntries.
            ReadOnlyCollection<JournalEntry> entries = m_service.GetJournalEntries(m_user, schedule.Id, DateTime.UtcNow.AddMonths(-1), c_nMaxJournalEntries);
            // The list is refilled in one go; each entry added scrolls the journal to the end.
            Post(() =>
            {
                m_collJournalEntries.Clear();
                foreach (JournalEntry entry in entries)
                    m_collJournalEntries.Add(entry);
            });
        }

        private void StartUpgrade(ClientUpgradeInfo info)
        {
            // Nothing happens when there is no download URI or when the offered version is not
            // newer than this assembly's.
            if (info.DownloadUri == null || info.LatestVersion <= Assembly.GetExecutingAssembly().GetName().Version)
                return;
            AvailableUpgradeReleaseNotesUri = info.ReleaseNotesUri;
            // The installer is saved under Upgrades in the cache folder, with the download's own
            // file name.
            string strLocalPath = Path.Combine(m_strCacheFolder, "Upgrades", Path.GetFileName(info.DownloadUri.LocalPath));
            Directory.CreateDirectory(Path.GetDirectoryName(strLocalPath));
            try
            {
                // The upgrade info is passed along with the download. A failure to start the
                // download is logged, not thrown.
                m_bits.StartDownload(OurResources.ApplicationTitle, info.DownloadUri, strLocalPath, info);
            }
            catch (Exception e)
            {
                Log.Warn("Unable to download the upgrade: {0}", e.Message);
            }
        }

        private void Bits_DownloadCompleted(object sender, BitsDownloadCompletedEventArgs e)
        {
            // Only a completed download sets the path; other states leave any earlier path in
            // place.
            if (e.State == BitsDownloadState.Completed)
                AvailableUpgradeInstallerPath = e.LocalPath;
        }

        /// <summary>
        /// Raises ReminderToRead once for each subscribed reading whose reminder time of day has come since the
        /// last run.
        /// </summary>
        private void CheckReminders()
        {
            // Local time is used, because the reminder time is a local time of day.
            DateTime dtNow = DateTime.Now;
            TimeSpan tsReminderTime = ReminderTime;
            var listDue = new List<ReadingInfo>();
            foreach (ReadingInfo reading in m_service.GetNextSubscribedReadings(m_user, Culture.Current))
            {
                // The reminder moment is the reading's local start date plus the reminder time.
                // For example, a reading starting on day 10 with reminder time 7:00 is due from
                // day 10 at 7:00 local time.
                DateTime dtRemind = reading.StartTime.ToLocalTime().Date + tsReminderTime;
                lock (m_setReminded)
                {
                    // A reading is due when its moment has passed and came after the last run, and
                    // its key is new. Add returns false for a repeat, so each reading is reminded
                    // once per run.
                    if (dtRemind <= dtNow && dtRemind > m_dtLastAppRunTime && m_setReminded.Add(GetReminderKey(reading)))
                        listDue.Add(reading);
                }
            }
            if (listDue.Count != 0)
                Post(() => RaiseEvent(ReminderToRead, new ReminderToReadEventArgs(listDue.AsReadOnly())));
        }

        private static string GetReminderKey(ReadingInfo reading)
        {
            // The key joins the schedule id with the UTC ticks of the start, so one reading always
            // gives the same key.
            return reading.ScheduleId + "|" + reading.StartTime.ToUniversalTime().Ticks;
        }

        private static string ReadToString(XmlReader reader)
        {
            // A null reader gives null. Otherwise the reader is disposed after the outer XML of
            // its first content node is read.
            if (reader == null)
                return null;
            using (reader)
            {
                reader.MoveToContent();
                return reader.ReadOuterXml();
            }
        }

        /// <summary>
        /// Runs the work on the model's thread pool, one piece of work at a time in the order queued.
        /// </summary>
        private void QueueWork(Action work)
        {
            lock (m_queueWork)
            {
                m_queueWork.Enqueue(work);
                // Only the call that makes the queue non-empty starts a runner. Later calls just
                // append, and that runner picks their work up.
                if (m_queueWork.Count != 1)
                    return;
            }
            m_threadpool.QueueUserWorkItem(state => RunWork());
        }

        private void RunWork()
        {
            Action work;
            do
            {
                // The work is peeked, not dequeued, so QueueWork sees a non-empty queue and starts
                // no second runner while it runs.
                lock (m_queueWork)
                    work = m_queueWork.Peek();
                lock (m_lockWork)
                {
                    try
                    {
                        // After Dispose has released the service, the remaining work is dropped
                        // without running.
                        if (m_service != null)
                            work();
                    }
                    catch (Exception e)
                    {
                        // Any exception is logged, and the loop goes on to the next piece of work.
                        Log.Warn("Work failed: {0}", e);
                    }
                }
                lock (m_queueWork)
                {
                    m_queueWork.Dequeue();
                    // The dequeue and the next peek happen under one lock. Work queued meanwhile
                    // is either seen here or, once the queue is empty, starts a new runner.
                    work = m_queueWork.Count != 0 ? m_queueWork.Peek() : null;
                }
            }
            while (work != null);
        }

        private void Post(Action action)
        {
            // Without a context, the action runs at once on the calling thread.
            if (m_context != null)
                m_context.Post(state => action(), null);
            else
                action();
        }

        private void RaiseEvent<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }

        private void RaiseEvent(EventHandler handler, EventArgs args)
        {
            if (handler != null)
                handler(this, args);
        }

        private void SetField<T>(ref T field, T value, string strPropertyName)
        {
            // Equal values raise nothing. Notifications are posted, so handlers get them after the
            // field has already changed.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                RaisePropertyChanged(strPropertyName);
            }
        }

        private void RaisePropertyChanged(string strPropertyName)
        {
            // The handler is copied, so the posted call goes to the subscribers present at this
            // moment.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                Post(() => handler(this, new PropertyChangedEventArgs(strPropertyName)));
        }
    }
}
