extern alias standin;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using standin::ReadingsStandIn;
using VelneRel.Properties;
using Xunit;

namespace VelneRel.Tests
{
	/// <summary>
	/// AppModel as OurApp and MainWindow drive it, against the Readings stand-in. The settings and the cache folder
	/// (under XDG_DATA_HOME) are the process's, so these tests run one at a time.
	/// </summary>
	public sealed class AppModelTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets Kestrel choose a free port. Once started, app.Urls reports the bound port,
		/// so ServiceUrl carries the real address.
		/// </summary>
		private readonly ReadingsServiceHost m_host = ReadingsServiceHost.Start(null, null, 0);
		private readonly string m_strDataFolder = Directory.CreateTempSubdirectory("velnerel-").FullName;
		private readonly AppModel m_model = new AppModel();

		public AppModelTests()
		{
			// Set before Initialize, so the model's folders fall under this test's temporary
			// folder. The upgrade test builds its expected installer path from the same root.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_strDataFolder);
			// Settings are shared by the whole process, so each test sets them anew.
			Settings.Default["ServiceUrl"] = m_host.ServiceUrl;
			// Holds reminders back for nearly the whole day. Only the reminder test lowers this,
			// to zero.
			Settings.Default.ReminderTime = new TimeSpan(23, 59, 59);
			m_model.SetLastAppRunTime(new DateTime());
			SynchronizationContext.SetSynchronizationContext(null);
			m_model.Initialize();
		}

		public void Dispose()
		{
			// The folder goes last, after the model that writes under it has been disposed.
			m_model.Dispose();
			m_host.Dispose();
			Directory.Delete(m_strDataFolder, true);
		}

		[Fact]
		public void GuestSignIn_LoadsActiveScheduleReadingContentJournalAndReaders()
		{
			SignInGuest();

			Assert.True(m_model.IsGuestUser);
			Assert.Equal("psalms-daily", m_model.ActiveSchedule.Id);
			Assert.Equal("KJV", m_model.ActiveVersion.Name);
			// The active reading is today's. Day floors the days since Anchor, so today's start is
			// at most one day back: with midnight starts at 15:00, it began 15 hours ago.
			Assert.InRange(DateTime.UtcNow - m_model.ActiveReading.StartTime, TimeSpan.Zero, TimeSpan.FromDays(1));
			Assert.Contains(PassageText("psalms-daily", "KJV"), m_model.ActiveReadingContent);
			Assert.Equal(2, m_model.ScheduleReaders.Readers.Count);
			Assert.Contains(m_model.JournalEntries, entry => entry.UserDisplayLocation.ToString() == "Berlin, BE, Germany");
			Assert.Contains("TextBlock", m_model.Advertisement);
		}

		[Fact]
		public void ChoosingAnotherScheduleAndVersion_ReloadsReadingAndJournal_AndSavesTheVersion()
		{
			SignInGuest();

			m_model.ActiveSchedule = m_model.Schedules.Single(schedule => schedule.Id == "gospels");
			// Changing the schedule reloads the reading, content and journal without a callback,
			// so the test polls until all three show the gospels schedule.
			WaitFor(() => m_model.ActiveReading.ScheduleId == "gospels" && m_model.ActiveReadingContent.Contains(PassageText("gospels", "KJV"))
				&& m_model.JournalEntries.All(entry => entry.MessageText.StartsWith("John 1")));
			Assert.Equal(new[] { "KJV", "WEB" }, m_model.Versions.Select(version => version.Name));

			m_model.ActiveVersion = m_model.Versions.Single(version => version.Name == "WEB");
			WaitFor(() => m_model.ActiveReadingContent.Contains(PassageText("gospels", "WEB")) && GuestSettings() != null && GuestSettings().Contains("WEB"));
		}

		[Fact]
		public void AddJournalEntry_ReportsTrueAndShowsIt_AndFalseWhenTheServiceIsGone()
		{
			SignInGuest();

			Assert.True(Call<bool>(callback => m_model.AddJournalEntry("Read it twice today.", callback)));
			WaitFor(() => m_model.JournalEntries.Any(entry => entry.MessageText == "Read it twice today."));

			// With the host stopped the service call fails. The model must still call back, with
			// false.
			m_host.Stop();
			Assert.False(Call<bool>(callback => m_model.AddJournalEntry("Nobody hears this.", callback)));
		}

		[Fact]
		public void DoneReadingActiveReading_RaisesDoneReading_AndTheScheduleStateCountsIt()
		{
			SignInGuest();
			int nDone = 0;
			m_model.DoneReading += (sender, e) => Interlocked.Increment(ref nDone);

			m_model.DoneReadingActiveReading();

			// Marking the reading adds it to the guest's read set, which makes the guest a third
			// reader. Before that, the guest had no reading in this schedule.
			WaitFor(() => nDone == 1 && m_model.ScheduleReaders.State.ReadingsCompleted == 1);
			Assert.Equal(3, m_model.ScheduleReaders.Readers.Count);
		}

		[Fact]
		public void LogIn_WrongPasswordReportsFalseAndGuestStays_LogOutReturnsToGuest()
		{
			SignInGuest();

			// FindUser compares passwords exactly, turning a null password into an empty one. An
			// empty password fails here while the data gives alice another.
			Assert.False(Call<bool>(callback => m_model.LogInUser("alice", "", callback)));
			Assert.True(m_model.IsGuestUser);

			lock (m_host.Data)
				m_host.Data.Users.Single(user => user.UserName == "alice").Password = "";
			Assert.True(Call<bool>(callback => m_model.LogInUser("alice", "", callback)));
			WaitFor(() => !m_model.IsGuestUser);

			// LogOutUser's callback takes no value, so it is wrapped to give Call something to
			// wait on.
			Call<bool>(callback => m_model.LogOutUser(() => callback(true)));
			WaitFor(() => m_model.IsGuestUser);
		}

		[Fact]
		public void ReminderToRead_IsRaisedOnceForADueSubscribedReading_NotBeforeTheReminderTime()
		{
			lock (m_host.Data)
			{
				var schedule = m_host.Data.Schedules.Single(s => s.Id == "psalms-daily");
				// Marks only yesterday's reading as read, so today's psalms-daily reading is the
				// one GetNextSubscribedReadings reports as due.
				m_host.Data.Users.Single(user => user.UserName == "Guest").Read["psalms-daily"] = new() { schedule.Day(DateTime.UtcNow) - 1 };
			}
			int nReminders = 0;
			m_model.ReminderToRead += (sender, e) =>
			{
				Assert.Equal("psalms-daily", e.Readings.Single().ScheduleId);
				Interlocked.Increment(ref nReminders);
			};
			// The "not before" half runs only before 23:59 local time. With ReminderTime at
			// 23:59:59, a later run could find the reminder already due.
			if (DateTime.Now.TimeOfDay < new TimeSpan(23, 59, 0))
			{
				SignInGuest();
				RefreshAndWait();
				Assert.Equal(0, nReminders);
			}

			// A reminder time of zero makes the reading due at once. Two refreshes then check that
			// it is raised just once, not once per refresh.
			m_model.ReminderTime = TimeSpan.Zero;
			RefreshAndWait();
			RefreshAndWait();
			Assert.Equal(1, nReminders);
		}

		[Fact]
		public void NewerClient_LeadsToTheInstallerPath_OnceTheDownloadIsComplete()
		{
			string strInstaller = Path.Combine(m_strDataFolder, "VelneRel", "Upgrades", "VelneRelSetup.msi");
			Directory.CreateDirectory(Path.GetDirectoryName(strInstaller));
			// A one-byte file already in Upgrades. The test expects the model to report this path
			// once it learns of the newer client.
			File.WriteAllBytes(strInstaller, new byte[] { 1 });
			string strDownloads = Path.Combine(m_strDataFolder, "VelneRel", "Downloads");
			Directory.CreateDirectory(strDownloads);
			File.WriteAllText(Path.Combine(strDownloads, "Cache.xml"), "<cache><file uri="); // a truncated download cache is made anew

			m_model.LoginGuestUser();

			WaitFor(() => m_model.AvailableUpgradeInstallerPath == strInstaller);
			Assert.EndsWith("/client/release-notes.html", m_model.AvailableUpgradeReleaseNotesUri.AbsolutePath);
		}

		private void SignInGuest()
		{
			m_model.LoginGuestUser();
			WaitFor(() => m_model.ActiveReadingContent != null && m_model.ScheduleReaders != null && m_model.JournalEntries.Count > 0);
		}

		private void RefreshAndWait()
		{
			// Refresh has no callback here. The journal call made after it supplies one, so the
			// wait ends once that call answers.
			Call<bool>(callback =>
			{
				m_model.Refresh();
				m_model.AddJournalEntry("", callback);
			});
		}

		private string PassageText(string strScheduleId, string strVersionName)
		{
			lock (m_host.Data)
			{
				var schedule = m_host.Data.Schedules.Single(s => s.Id == strScheduleId);
				return schedule.Passage(schedule.Day(DateTime.UtcNow)).Texts[strVersionName];
			}
		}

		private string GuestSettings()
		{
			lock (m_host.Data)
				return m_host.Data.Users.Single(user => user.UserName == "Guest").Settings;
		}

		private static T Call<T>(Action<Action<T>> call)
		{
			var result = new TaskCompletionSource<T>();
			call(result.SetResult);
			// Task.Wait returns false after 30 seconds with no result, which fails the test rather
			// than hanging it.
			Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)), "The callback was not called.");
			return result.Task.Result;
		}

		private static void WaitFor(Func<bool> condition)
		{
			var stopwatch = Stopwatch.StartNew();
			// Polls every 50 ms from the test thread, since the model reports most changes without
			// a callback.
			while (!condition())
			{
				Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "Timed out.");
				Thread.Sleep(50);
			}
		}
	}
}
