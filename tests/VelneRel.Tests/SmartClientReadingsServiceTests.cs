/*
 * Runs SmartClientReadingsService end to end against a ReadingsServiceHost started in process,
 * with a fresh temporary folder per test that holds the client's SQLite cache. Each test signs in,
 * calls the service and checks the results against the host's Data, which tests also edit under a
 * lock to make changes on the service side. Stopping the host makes the client answer from its
 * cache, and starting a new host before creating a second service over the same folder acts as the
 * next program start. Keep records every disposable, and Dispose releases them in reverse order
 * before deleting the folder.
 */
extern alias standin;
using standin::ReadingsStandIn;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;
using Sytato.Globalization;
using VelneRel.Data;
using VelneRel.SmartClient;
using Xunit;

namespace VelneRel.Tests
{
	// Drives SmartClientReadingsService against the Readings service stand-in, started in process per test.
	public sealed class SmartClientReadingsServiceTests : IDisposable
	{
		/// <summary>
		/// Schedule id used by most tests; the host lists it first among the available schedules.
		/// </summary>
		private const string c_strSchedule = "psalms-daily";
		/// <summary>
		/// One folder per test instance, so no test sees a cache left by another.
		/// </summary>
		private readonly string m_strFolder = Directory.CreateTempSubdirectory("smartclient-").FullName;
		private readonly List<IDisposable> m_listDispose = new List<IDisposable>();
		private readonly ReadingsServiceHost m_host;

		public SmartClientReadingsServiceTests()
		{
			// Every test gets this host; offline tests stop it and start a second one later.
			m_host = Keep(ReadingsServiceHost.Start(null, null, 0));
		}

		public void Dispose()
		{
			// Reverse order disposes tokens before the service that issued them and services
			// before the host, and the folder is deleted last so the cache file is closed by then.
			for (int i = m_listDispose.Count - 1; i >= 0; i--)
				m_listDispose[i].Dispose();
			Directory.Delete(m_strFolder, true);
		}

		private T Keep<T>(T obj) where T : IDisposable
		{
			m_listDispose.Add(obj);
			return obj;
		}

		/// <summary>
		/// Every service shares m_strFolder, so a second service created in the same test opens the
		/// cache the first one filled.
		/// </summary>
		private SmartClientReadingsService CreateService(ReadingsServiceHost host)
		{
			return Keep(new SmartClientReadingsService(m_strFolder, host.ServiceUrl));
		}

		/// <summary>
		/// InnerText joins all text under the root, so callers only check for a substring.
		/// </summary>
		private static string Read(XmlReader reader)
		{
			var doc = new XmlDocument();
			doc.Load(reader);
			return doc.DocumentElement.InnerText;
		}

		// the reading active now: the latest that has started
		private static ReadingInfo Today(IEnumerable<ReadingInfo> seqReadings)
		{
			// Start times are compared in UTC, and the last of the ordered readings is the latest
			// one already begun; Last throws if none has started yet.
			return seqReadings.Where(r => r.StartTime.ToUniversalTime() <= DateTime.UtcNow).OrderBy(r => r.StartTime).Last();
		}

		private UserData Guest(ReadingsServiceHost host)
		{
			// First throws if the host data has no user named Guest.
			return host.Data.Users.First(u => u.UserName == "Guest");
		}

		[Fact]
		public void GuestSignsInLive_AndEachCallGivesTheServiceData()
		{
			var service = CreateService(m_host);
			var user = Keep(service.GetUserToken("Guest", ""));
			Assert.True(user.IsGuest);
			var culture = Culture.Current;

			var schedules = service.GetAvailableSchedules(user, culture).Schedules;
			Assert.Equal(new[] { "psalms-daily", "gospels" }, schedules.Select(s => s.Id));
			// Index 1 is the second schedule, whose versions are 1 and 3.
			Assert.Equal(new[] { 1, 3 }, schedules[1].Versions);
			Assert.Equal(new[] { "KJV", "WEB" }, service.GetAvailableVersions(user, culture, "gospels").Versions.Select(v => v.Name));

			var reading = Today(service.GetActiveReadings(user, culture, c_strSchedule));
			Assert.Equal(c_strSchedule, reading.ScheduleId);
			Assert.Contains("(ASV)", Read(service.GetReadingContent(user, c_strSchedule, 2, reading.StartTime, "xaml-flow-doc")));

			var dtSince = DateTime.UtcNow.AddMonths(-1);
			// The host seeds two journal entries within the last month, returned in this order.
			Assert.Equal(new[] { "Alice Example", "Bernd Beispiel" }, service.GetJournalEntries(user, c_strSchedule, dtSince, 50).Select(e => e.UserDisplayName));
			service.AddJournalEntry(user, c_strSchedule, "Read with the guest.");
			var entry = service.GetJournalEntries(user, c_strSchedule, dtSince, 50).Last();
			Assert.Equal(("Guest", "Read with the guest."), (entry.UserDisplayName, entry.MessageText));

			var state = service.GetScheduleState(user, c_strSchedule);
			// Before marking, the guest has completed nothing; the schedule has 2 readers, 1 of
			// them behind.
			Assert.Equal((0, 2, 1), (state.ReadingsCompleted, state.ReadersTotalCount, state.ReadersBehindScheduleCount));
			var readers = service.GetScheduleReaders(user, c_strSchedule);
			Assert.Equal(2, readers.Readers.Count);
			Assert.Contains(readers.Readers, r => Math.Abs(r.LocationLatitude - 52.52f) < 0.01 && r.Status == ReaderScheduleStatus.NotInGoodStanding);

			state = service.MarkReadingAsReadForUser(user, c_strSchedule, reading.StartTime);
			// Marking one reading makes the guest a reader, so ReadersTotalCount goes from 2 to 3
			// and ReadingsCompleted from 0 to 1.
			Assert.Equal((1, reading.StartTime, 3), (state.ReadingsCompleted, state.LastCompletedReadingStart, state.ReadersTotalCount));
			Assert.Equal(1, service.GetScheduleState(user, c_strSchedule).ReadingsCompleted);

			Assert.Equal(m_host.Data.Images["img-bible"], service.GetImage(user, "img-bible"));

			var upgrade = service.GetClientUpgradeInfo(user);
			Assert.Equal(new Version(1, 1, 0, 0), upgrade.LatestVersion);
			Assert.EndsWith("/client/VelneRelSetup.msi", upgrade.DownloadUri.ToString());
			Assert.EndsWith("/client/release-notes.html", upgrade.ReleaseNotesUri.ToString());

			service.UpdateUserSettings(user, new StockUserSettings("WEB", DateTime.UtcNow));
			Assert.Equal("WEB", service.GetUserSettings(user).ActiveVersionName);

			Assert.Contains("Stand-in advertisement", Read(service.GetActiveAdvertisement(user, culture, "xaml")));
		}

		[Fact]
		public void Refresh_RaisesTheEventsOfWhatChangedOnTheService()
		{
			var service = CreateService(m_host);
			var user = Keep(service.GetUserToken("Guest", ""));
			var listRaised = new List<string>();
			service.UserProfileChanged += (s, e) => listRaised.Add("profile " + e.Profile.DisplayName);
			service.ClientUpgradeInfoChanged += (s, e) => listRaised.Add("client " + e.Info.LatestVersion);
			service.AvailableSchedulesChanged += (s, e) => listRaised.Add("schedules " + e.Schedules.Schedules[0].DisplayName);
			service.AvailableVersionsChanged += (s, e) => listRaised.Add("versions");

			// Host data is changed only while holding its lock.
			lock (m_host.Data)
			{
				var alice = m_host.Data.Users.First(u => u.UserName == "alice");
				alice.DisplayName = "Alice Renamed";
				// Setting ProfileModified flags the change, yet it belongs to another user, so the
				// guest's Refresh must raise nothing.
				alice.ProfileModified = DateTime.UtcNow;
			}
			service.Refresh(user, Culture.Current);
			Assert.Empty(listRaised); // another user's profile is no change for the guest

			lock (m_host.Data)
			{
				var dtNow = DateTime.UtcNow;
				Guest(m_host).DisplayName = "Guest Renamed";
				Guest(m_host).ProfileModified = dtNow;
				// The client version has no modified stamp, while schedules and versions each get
				// one so Refresh sees them as changed.
				m_host.Data.LatestClient.AssemblyVersion = new Version(1, 2, 0, 0);
				m_host.Data.Schedules[0].DisplayName = "Psalms Renamed";
				m_host.Data.SchedulesModified = dtNow;
				m_host.Data.Versions[0].Title = "KJV Renamed";
				m_host.Data.VersionsModified = dtNow;
			}
			service.Refresh(user, Culture.Current);
			// Sorted because the test does not depend on the order the events are raised in.
			Assert.Equal(new[] { "client 1.2.0.0", "profile Guest Renamed", "schedules Psalms Renamed", "versions" }, listRaised.OrderBy(s => s));

			m_host.Stop(); // the versions Refresh got are the cached ones offline
			Assert.Equal("KJV Renamed", service.GetAvailableVersions(user, Culture.Current, "psalms-daily").Versions[0].Title);
		}

		[Fact]
		public void WrongPassword_GivesInvalidUserNameOrPasswordException()
		{
			var service = CreateService(m_host);
			Assert.Throws<InvalidUserNameOrPasswordException>(() => service.GetUserToken("alice", ""));
		}

		[Fact]
		public void Offline_GuestWorksFromTheCache_AndReadingMarkedReadIsUploadedAtTheNextLiveSignIn()
		{
			var culture = Culture.Current;
			var service = CreateService(m_host);
			var user = Keep(service.GetUserToken("Guest", ""));
			var readings = service.GetActiveReadings(user, culture, c_strSchedule);
			var reading = Today(readings);
			var strContent = Read(service.GetReadingContent(user, c_strSchedule, 1, reading.StartTime, "xaml-flow-doc"));
			var dtSince = DateTime.UtcNow.AddMonths(-1);
			var listEntries = service.GetJournalEntries(user, c_strSchedule, dtSince, 50).Select(e => e.MessageText).ToList();
			Assert.Equal(2, listEntries.Count);
			// The token is disposed and the host stopped, so the next sign-in must be served from
			// the cache.
			user.Dispose();
			m_host.Stop();

			user = Keep(service.GetUserToken("Guest", ""));
			Assert.True(user.IsGuest);
			Assert.Equal(readings.Select(r => (r.Id, r.StartTime, r.DisplayName)), service.GetActiveReadings(user, culture, c_strSchedule).Select(r => (r.Id, r.StartTime, r.DisplayName)));
			Assert.Equal(strContent, Read(service.GetReadingContent(user, c_strSchedule, 1, reading.StartTime, "xaml-flow-doc")));
			Assert.Equal(listEntries, service.GetJournalEntries(user, c_strSchedule, dtSince, 50).Select(e => e.MessageText));
			// Marking offline still reports one completed reading, held in the cache until a live
			// sign-in.
			Assert.Equal(1, service.MarkReadingAsReadForUser(user, c_strSchedule, reading.StartTime).ReadingsCompleted);
			user.Dispose();
			service.Dispose();

			// the next start of the program, with the service back
			var host = Keep(ReadingsServiceHost.Start(null, null, 0));
			// A new host starts with fresh data, so any read record for the schedule can only come
			// from the upload.
			Assert.False(Guest(host).Read.ContainsKey(c_strSchedule));
			Keep(CreateService(host).GetUserToken("Guest", ""));
			var schedule = host.Data.Schedules.First(s => s.Id == c_strSchedule);
			// The host stores read readings in a form that schedule.Start maps back to start
			// times, and the only one must equal the reading marked offline, in UTC.
			Assert.Equal(new[] { reading.StartTime.ToUniversalTime() }, Guest(host).Read[c_strSchedule].Select(schedule.Start));
		}

		[Fact]
		public void StoredReadingTheServiceTurnsDown_LeavesSignInWorking_AndCallsFallBackToTheCache()
		{
			var culture = Culture.Current;
			var service = CreateService(m_host);
			var user = Keep(service.GetUserToken("Guest", ""));
			var readings = service.GetActiveReadings(user, culture, c_strSchedule);
			m_host.Stop();
			Assert.Equal(1, service.MarkReadingAsReadForUser(user, c_strSchedule, Today(readings).StartTime).ReadingsCompleted);
			user.Dispose();
			service.Dispose();

			var host = Keep(ReadingsServiceHost.Start(null, null, 0));
			lock (host.Data)
				host.Data.Schedules.First(s => s.Id == c_strSchedule).Days = 0; // the service has no such reading now
			service = CreateService(host);
			user = Keep(service.GetUserToken("Guest", ""));
			Assert.Equal(readings.Select(r => r.Id), service.GetActiveReadings(user, culture, c_strSchedule).Select(r => r.Id));
		}

		[Fact]
		public void CacheOfAnotherSchemaVersion_IsMadeAnew()
		{
			// File name of the cache the service opens inside its folder.
			var strPath = Path.Combine(m_strFolder, "SmartClientCache.db");
			using (var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = strPath }.ConnectionString))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					// A cache claiming schema version 12, plus a Marker table to show whether the
					// file was rebuilt.
					cmd.CommandText = "create table Info (Version integer not null); insert into Info (Version) values (12); create table Marker (X int);";
					cmd.ExecuteNonQuery();
				}
			}

			var service = CreateService(m_host);
			var user = Keep(service.GetUserToken("Guest", ""));
			Assert.Equal(2, service.GetAvailableSchedules(user, Culture.Current).Schedules.Count);
			user.Dispose();
			service.Dispose();

			using (var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = strPath }.ConnectionString))
			{
				conn.Open();
				using (var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "select (select count(*) from sqlite_master where name = 'Marker'), (select Version from Info)";
					using (var reader = cmd.ExecuteReader())
					{
						Assert.True(reader.Read());
						// Marker gone and Version 13 mean the service dropped the old file and
						// created its own schema.
						Assert.Equal((0L, 13L), (reader.GetInt64(0), reader.GetInt64(1)));
					}
				}
			}
		}
	}
}
