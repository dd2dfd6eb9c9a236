/*
 * Serves reading schedules, versions, reading content, schedule state, journal entries, user
 * profile and settings, advertisements and images from a WCF service, and mirrors most results
 * into a local SQLite cache so the client can keep working offline. Members that take a token
 * first resolve it with GetValidUser, then either call a "Live" method through LiveExecute, which
 * turns WCF failures into InvalidOperationException or InvalidUserNameOrPasswordException, or fall
 * back to a matching "Cached" method; AuthenticatedExecute packages that choice. The nested
 * OurUserToken holds the WCF client and the per-user version timestamps that decide whether cached
 * data is stale, and it drops or rebuilds its client as network availability changes. Readings
 * marked as read while offline are queued in the MarkedReadings table and replayed one at a time
 * by UploadMarkedReadings before live work. Refresh compares server metadata timestamps with the
 * token's and raises the change events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml;
using VelneRel.Data;
using VelneRel.ReadingsWcfServiceReference;
using Sytato.Globalization;
using Sytato.Utility;
using Sytato.Utility.Data;
using VoidType = Sytato.Utility.VoidType;

namespace VelneRel.SmartClient
{
	/// <summary>
	/// Provides mostly non-synchronized access to a Readings WCF service. This class manages a file cache that caches the
	/// service information.
	/// </summary>
	internal sealed class SmartClientReadingsService : ReadingsService
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SmartClientReadingsService"/> class against a WCF service using
		/// a SQLite database to cache the mostly read-only information from the server.
		/// </summary>
		/// <param name="strCachedDataFolder">The path to a folder for cached files.</param>
		/// <param name="strServiceUrl">The URL of a WCF service.</param>
		public SmartClientReadingsService(string strCachedDataFolder, string strServiceUrl)
		{
			// Both arguments are required; the folder holds the cache file and the URL is used by
			// CreateWcfService for every client this instance builds.
			if (strCachedDataFolder == null)
				throw new ArgumentNullException("strCachedDataFolder");
			if (strServiceUrl == null)
				throw new ArgumentNullException("strServiceUrl");

			Log.Debug("Creating smart client reading service in {0}.", strCachedDataFolder);

			// Lock object for UploadMarkedReadings, which can run concurrently from callers and
			// from a token's network-change handler.
			m_objUploadReadings = new object();

			// The cache file always has this fixed name inside the given folder, so one folder
			// holds at most one cache.
			var strPath = Path.Combine(strCachedDataFolder, "SmartClientCache.db");
			// The provider gets the file path, a factory that turns a path into a SQLite
			// connection, a check on an existing database and a builder for a new one. The check
			// returns true only when the Info table holds the current schema version; the builder
			// creates every table and then stamps that version.
			m_db = new FileDatabaseProvider(strPath, str => new SQLiteConnection(new SQLiteConnectionStringBuilder {DataSource=str}.ConnectionString), conn =>
				{
					// This value must match the constant in the builder below; if they differ, a
					// database created by the builder would fail this check.
					const long c_nCurrentSchemaVersion = 13;
					bool bSuccess = false;
					// A missing Info row yields null, and any version other than the current one
					// also makes the check return false.
					var nExistingVersion = conn.ExecuteScalar<long?>(c_strSqlGetInfo);
					if (nExistingVersion != null && nExistingVersion == c_nCurrentSchemaVersion)
					{
						bSuccess = true;
						Log.Info("Found existing smart client cache database at {0}", strPath);
					}
					return bSuccess;
				}, conn =>
					{
						Log.Info("Creating new smart client cache database at {0}", strPath);
						const long c_nCurrentSchemaVersion = 13;
						// The tables declare no primary keys or unique constraints, so the rest of
						// the class keeps rows unique itself by running an update and inserting
						// only when no row was changed.
						const string c_strSqlCreateTables = @"
			create table Info (
					Version integer not null
				);

			create table Users (
					UserName text not null,
					Password text not null,
					DisplayName text not null default '',
					CountryCode text not null default '',
					State text not null default '',
					City text not null default '',
					ImageToken text,
					Settings text not null default '',
					ProfileVersion date,
					SettingsVersion date,
					AvailableSchedulesVersion date,
					AvailableVersionsVersion date
				);

			create table JournalEntries (
					ScheduleId text not null,
					UserDisplayName text not null,
					CountryCode text not null default '',
					State text not null default '',
					City text not null default '',
					TimePosted date not null,
					MessageText text not null,
					ImageToken text,
					LocationLongitude real not null,
					LocationLatitude real not null,
					Status int not null
				);

			create table Readings (
					ScheduleId text not null,
					ReadingId int not null,
					DisplayName text not null,
					StartTime date not null,
					Reference text
				);

			create table ReadingContent (
					ReadingId int not null,
					VersionId int not null,
					Content text not null
				);

			create table Versions (
					VersionId int not null,
					DisplayTitle text not null,
					Name text not null,
					Description text,
					ImageToken text
				);

			create table Schedules (
					ScheduleId text not null,
					DisplayName text not null,
					Priority int not null,
					Description text not null,
					FirstReadingStartTime date not null,
					LastReadingStartTime date not null,
					ReadersTotalCount int not null default 0,
					ReadersBehindScheduleCount int not null default 0
				);

			create table SchedulesAndVersions (
					ScheduleId text not null,
					VersionId int not null
				);

			create table UserScheduleSubscriptions (
					UserName text not null,
					ScheduleId text not null,
					IsSubscribed bool not null
				);

			create table UsersAndSchedules (
					UserName text not null,
					ScheduleId text not null,
					LastCompletedReadingId int not null,
					ReadingsCompleted int not null
				);

			create table SchedulesAndReaders (
					ScheduleId text not null,
					LocationLongitude real not null,
					LocationLatitude real not null,
					Status int not null
				);

			create table MarkedReadings (
					UserName text not null,
					ScheduleId text not null,
					ReadingDate date not null
				);

			create table Images (
					ImageToken text not null,
					Image blob not null,
					LastAccess date not null
				);

			create table ApplicationVersions (
					ClientVersion text not null,
					FrameworkVersion not null,
					WindowsVersion not null
				);
			";
						// Tables are created before the version row is written, because the Info
						// table itself is created by this script.
						conn.ExecuteNonQuery(c_strSqlCreateTables);
						conn.ExecuteNonQuery(c_strSqlAddInfo, "Version", c_nCurrentSchemaVersion);
					});

			// The URL is only stored here; no connection is made until a token is requested.
			m_strServiceUrl = strServiceUrl;
		}

		/// <summary>
		/// Gets a token to represent the user's credentials while making further method calls.
		/// </summary>
		/// <param name="strUserName">The name of the user.</param>
		/// <param name="strPassword">The password of the user.</param>
		/// <returns>A token to represent the user's credentials while making further method calls.</returns>
		public override UserToken GetUserToken(string strUserName, string strPassword)
		{
			Log.Debug("Getting user token.");

			// Every sign-in first drops cached images whose last access is older than 30 days.
			CleanupCachedImages();

			// An empty user name is rejected before any database or network work.
			if (String.IsNullOrEmpty(strUserName))
				throw new InvalidUserNameOrPasswordException(OurMessages.AccessDenied);

			// Returns null when the server cannot be reached; bad credentials throw instead, so
			// they never fall through to the cached sign-in below.
			var user = GetLiveUserToken(strUserName, strPassword);
			if (user != null)
			{
				try
				{
					// Readings queued while offline are uploaded now; a failed upload surfaces as
					// InvalidOperationException and leaves the queue rows in place.
					SynchronizeOfflineContent(user);
				}
				catch (InvalidOperationException)
				{
					// The readings that did not upload stay stored for the next connection.
				}
				return user;
			}
			// Offline sign-in checks the credentials stored by an earlier successful connection.
			return GetCachedUserToken(strUserName, strPassword);
		}

		/// <summary>
		/// Updates all cached data.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="culture">The culture to be used to get localized text.</param>
		public override void Refresh(UserToken user, Culture culture)
		{
			// Refresh does nothing for a token without a live client.
			var userValid = GetValidUser(user);
			if (userValid.IsConnected)
			{
				// User Schedule Subscriptions
				AvailableSchedulesResponse schedules;
				try
				{
					// Subscription flags use the culture argument, while the metadata request
					// further down uses the current culture.
					schedules = LiveExecute(() => userValid.Client.GetAvailableSchedules(culture.Name.ToString()));
				}
				catch (InvalidOperationException)
				{
					schedules = null;
				}
				if (schedules != null)
				{
					var listSubscribed = new List<ScheduleSubscription>();
					using (var conn = m_db.GetConnector())
					{
						using (conn.BeginTransaction())
						{
							foreach (var schedule in schedules.Schedules)
							{
								// The on-change-only update counts just the rows whose flag
								// actually flips. For example, a cached false with a server value
								// of true updates one row and is reported; an unchanged flag, or a
								// schedule with no cached row, updates nothing and is not
								// reported.
								if (conn.ExecuteNonQuery(c_strSqlUpdateUserScheduleSubscriptionOnChangeOnly,
									"IsSubscribed", schedule.IsSubscribed, "ScheduleId", schedule.Id, "UserName", userValid.UserName) > 0)
								{
									listSubscribed.Add(new ScheduleSubscription(schedule.Id, schedule.IsSubscribed));
								}
							}
							// The transaction is committed before the event is raised, so handlers
							// that read the cache see the new flags.
							conn.CommitTransaction();
						}
					}

					if (listSubscribed.Count > 0)
					{
						// The handler is copied to a local first so a concurrent unsubscribe
						// cannot leave a null delegate between the check and the call.
						var handler = ScheduleSubscriptionsChanged;
						if (handler != null)
							handler(this, new ScheduleSubscriptionsChangedEventArgs(listSubscribed));
					}
				}

				ReadingsMetadataResponse changes;
				try
				{
					// One metadata call returns the server-side timestamps that each block below
					// compares with the token to decide what to fetch.
					changes = LiveExecute(() => userValid.Client.GetReadingsMetadata(Culture.Current.Name.ToString()));
				}
				catch (InvalidOperationException)
				{
					changes = null;
				}
				if (changes != null)
				{
					// User Profile
					if (userValid.UserProfileVersion < changes.UserProfileVersion && userValid.IsConnected)
					{
						UserProfile profile = null;
						try
						{
							// GetLiveUserProfile also writes the profile to the cache and advances
							// the token's profile version, so the next Refresh skips this block.
							profile = LiveExecute(() => GetLiveUserProfile(userValid));
						}
						catch (InvalidOperationException)
						{
						}

						var handler = UserProfileChanged;
						if (profile != null && handler != null)
							handler(this, new UserProfileChangedEventArgs(profile));
					}

					// User Settings
					if (userValid.UserSettingsVersion < changes.UserSettingsVersion && userValid.IsConnected)
					{
						UserSettings settings = null;
						try
						{
							settings = LiveExecute(() => GetLiveUserSettings(userValid));
						}
						catch (InvalidOperationException)
						{
						}

						var handler = UserSettingsChanged;
						if (settings != null && handler != null)
							handler(this, new UserSettingsChangedEventArgs(settings));
					}

					// Latest Client Information
					if (changes.LatestClientVersion != null && changes.LatestClientVersion.CompareTo(userValid.LatestClientVersion) > 0 && userValid.IsConnected)
					{
						ClientUpgradeInfo info = null;
						try
						{
							info = LiveExecute(() => GetLiveClientUpgradeInfo(userValid));
						}
						catch (InvalidOperationException)
						{
						}

						var handler = ClientUpgradeInfoChanged;
						if (info != null && handler != null)
							handler(this, new ClientUpgradeInfoChangedEventArgs(info));
					}

					// The versions event is raised only after the schedules block, so it is
					// tracked in a flag here.
					bool bAvailableVersionsChanged = false;
					if (userValid.AvailableVersionsVersion < changes.AvailableVersionsVersion && userValid.IsConnected)
					{
						AvailableVersionsResponse versions = null;
						try
						{
							versions = LiveExecute(() => userValid.Client.GetAvailableVersions(culture.Name.ToString()));
						}
						catch (InvalidOperationException)
						{
						}
						if (versions != null)
						{
							using (var conn = m_db.GetConnector())
							{
								using (conn.BeginTransaction())
								{
									// Only the version descriptions are upserted;
									// schedule-to-version links are rebuilt by
									// GetLiveAvailableSchedules.
									CacheAvailableVersionsResponse(conn, versions);
									conn.CommitTransaction();
								}
							}
							// The setter throws if the new date is older than the stored one; the
							// surrounding comparison normally keeps it moving forward.
							userValid.AvailableVersionsVersion = versions.DateModified;
							bAvailableVersionsChanged = true;
						}
					}

					// Available Schedules
					if (userValid.AvailableSchedulesVersion < changes.AvailableSchedulesVersion && userValid.IsConnected)
					{
						AvailableSchedules availableSchedules = null;
						try
						{
							// GetLiveAvailableSchedules rewrites the cached schedules,
							// subscriptions and version links, and advances the token's schedules
							// version.
							availableSchedules = LiveExecute(() => GetLiveAvailableSchedules(userValid, culture));
						}
						catch (InvalidOperationException)
						{
						}

						var handler = AvailableSchedulesChanged;
						if (availableSchedules != null && handler != null)
							handler(this, new AvailableSchedulesChangedEventArgs(availableSchedules));
					}

					// Raised after all other change events and carries no data; listeners re-query
					// the versions they need.
					var handlerVersions = AvailableVersionsChanged;
					if (bAvailableVersionsChanged && handlerVersions != null)
						handlerVersions(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Gets the user profile.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <returns>The user profile.</returns>
		public override UserProfile GetUserProfile(UserToken user)
		{
			var userValid = GetValidUser(user);
			// The cached profile is built even when no row exists, with a default date, so any
			// server version counts as newer.
			UserProfile cached = GetCachedUserProfile(userValid);
			// Goes to the server only when the cache is older than the version the token last saw
			// from the server.
			if (userValid.IsConnected && cached.LastModified < userValid.UserProfileVersion)
			{
				try
				{
					UserProfile profile = LiveExecute(() => GetLiveUserProfile(userValid));
					// A null response from the server keeps the cached profile.
					cached = profile ?? cached;
				}
				catch (InvalidOperationException)
				{
				}
			}
			return cached;
		}

		/// <summary>
		/// Gets the available schedules for the given user.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="culture">The culture to be used to get localized text.</param>
		/// <returns>An array of available schedules.</returns>
		public override AvailableSchedules GetAvailableSchedules(UserToken user, Culture culture)
		{
			var userValid = GetValidUser(user);
			// Cached schedules are read first, so they are the answer whenever the user is
			// offline, the cache is current, or the live call fails.
			var cached = GetCachedAvailableSchedules(userValid, culture);
			// When nothing has been cached the date is the default DateTime, so any connected user
			// goes to the server.
			if (userValid.IsConnected && cached.DateModified < userValid.AvailableSchedulesVersion)
			{
				try
				{
					return LiveExecute(() => GetLiveAvailableSchedules(userValid, culture));
				}
				catch (InvalidOperationException)
				{
				}
			}
			return cached;
		}

		/// <summary>
		/// Gets the available versions.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="culture">The culture to be used to get localized text.</param>
		/// <param name="strScheduleId">The unique identifier of the schedule for which available versions should be returned.</param>
		/// <returns>An array of available versions.</returns>
		public override AvailableVersions GetAvailableVersions(UserToken user, Culture culture,
			string strScheduleId)
		{
			var userValid = GetValidUser(user);
			// Versions come from the cache joined with the schedule's cached version links.
			var cached = GetCachedAvailableVersions(userValid, culture, strScheduleId);
			// Same staleness rule as the schedules: a cache date older than the token's version
			// triggers a live fetch.
			if (userValid.IsConnected && cached.DateModified < userValid.AvailableVersionsVersion)
			{
				try
				{
					return LiveExecute(() => GetLiveAvailableVersions(userValid, culture, strScheduleId));
				}
				catch (InvalidOperationException)
				{
				}
			}
			return cached;
		}

		/// <summary>
		/// Gets a list of active readings.
		/// </summary>
		/// <param name="culture">The culture of the readings to be retrieved.</param>
		/// <param name="strScheduleId">The unique identifier of the schedule for which active readings should be returned.</param>
		/// <returns>A sequence of readings.</returns>
		/// <param name="user">A token that represents current user credentials.</param>
		public override ReadOnlyCollection<ReadingInfo> GetActiveReadings(UserToken user, Culture culture, string strScheduleId)
		{
			// Live readings replace the cached ones for this schedule and start a background
			// download of their content.
			return AuthenticatedExecute(user, userValid => GetLiveActiveReadings(userValid, culture, strScheduleId),
				userValid => GetCachedActiveReadings(userValid, culture, strScheduleId));
		}

		/// <summary>
		/// Gets the next subscribed readings.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="culture">The culture of the readings to be retrieved.</param>
		/// <returns>A sequence of reading information.</returns>
		public override ReadOnlyCollection<ReadingInfo> GetNextSubscribedReadings(UserToken user, Culture culture)
		{
			// The cached fallback always returns an empty list, because next subscribed readings
			// are never stored.
			return AuthenticatedExecute(user, userValid => GetLiveNextSubscribedReadings(userValid, culture),
			userValid => GetCachedNextSubscribedReadings(culture));
		}

		/// <summary>
		/// Gets the content for a given reading in the given version.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The unique identifier of the schedule owning the reading for which content should be
		/// returned.</param>
		/// <param name="nVersionId">The unique identifier of the version for which content should be returned.</param>
		/// <param name="dtReadingStart">The start date of the reading for which content should be returned.</param>
		/// <param name="strFormat">The format of the returned content.</param>
		/// <returns>An XML reader of the reading content transformed to the requested format.</returns>
		public override XmlReader GetReadingContent(UserToken user, string strScheduleId,
			int nVersionId, DateTime dtReadingStart, string strFormat)
		{
			var userValid = GetValidUser(user);
			// Content is looked up in the cache first, even when connected, because stored content
			// is treated as current.
			XmlReader cached = GetCachedReadingContent(strScheduleId, nVersionId, dtReadingStart, strFormat);
			if (cached == null && userValid.IsConnected)
			{
				try
				{
					// The live result is stored only if the reading's row is already cached in
					// Readings.
					return LiveExecute(() => GetLiveReadingContent(userValid, strScheduleId, nVersionId, dtReadingStart, strFormat));
				}
				catch (InvalidOperationException)
				{
				}
			}
			return cached;
		}

		/// <summary>
		/// Gets state information for the given schedule.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The schedule id.</param>
		/// <returns>
		/// The schedule state.
		/// </returns>
		public override ScheduleState GetScheduleState(UserToken user, string strScheduleId)
		{
			return AuthenticatedExecute(user, userValid => GetLiveScheduleState(userValid, strScheduleId),
				userValid => GetCachedScheduleState(userValid, strScheduleId));
		}

		/// <summary>
		/// Gets all of the readers subscribed to the given schedule.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The schedule id.</param>
		/// <returns>The schedule readers state.</returns>
		public override ScheduleReaders GetScheduleReaders(UserToken user, string strScheduleId)
		{
			return AuthenticatedExecute(user, userValid => GetLiveScheduleReaders(userValid, strScheduleId),
				userValid => GetCachedScheduleReaders(userValid, strScheduleId));
		}

		/// <summary>
		/// Gets the settings for the given user.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <returns>The user settings.</returns>
		public override UserSettings GetUserSettings(UserToken user)
		{
			var userValid = GetValidUser(user);
			UserSettings settings = GetCachedUserSettings(userValid);
			// Settings sync in both directions: e.g. cache dated 10:00 with token version 11:00
			// fetches from the server, cache dated 12:00 uploads the local copy, and equal dates
			// do nothing.
			if (userValid.IsConnected)
			{
				try
				{
					if (settings.LastModified < userValid.UserSettingsVersion) // local settings are out-of-date
						return LiveExecute(() => GetLiveUserSettings(userValid));
					if (settings.LastModified > userValid.UserSettingsVersion) // local settings are newer than server, try to update server
						LiveExecute(() => UpdateLiveSettingsForUser(userValid, settings));
				}
				catch (InvalidOperationException)
				{
				}
			}
			return settings;
		}

		/// <summary>
		/// Marks the reading as read.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The schedule id.</param>
		/// <param name="dtReadingStart">The start time of the reading that has been read.</param>
		/// <returns>The updated schedule state.</returns>
		public override ScheduleState MarkReadingAsReadForUser(UserToken user, string strScheduleId, DateTime dtReadingStart)
		{
			// Offline, the mark is queued in MarkedReadings and the cached state is updated; the
			// queue is uploaded on the next connection.
			return AuthenticatedExecute(user, userValid => MarkLiveReadingAsReadForUser(userValid, strScheduleId, dtReadingStart),
				userValid => MarkCachedReadingAsReadForUser(userValid, strScheduleId, dtReadingStart));
		}

		/// <summary>
		/// Gets at least the given number of journal entries since the given date.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The schedule id.</param>
		/// <param name="dtSince">The since date.</param>
		/// <param name="nMaxEntries">The maximum number of results.</param>
		/// <returns>The journal entries.</returns>
		public override ReadOnlyCollection<JournalEntry> GetJournalEntries(UserToken user, string strScheduleId, DateTime dtSince, int nMaxEntries)
		{
			// The live path merges new server entries with cached ones; the cached path filters
			// the stored entries by date and count.
			return this.AuthenticatedExecute(user, userValid => GetLiveJournalEntries(userValid, strScheduleId, dtSince, nMaxEntries),
				userValid => GetCachedJournalEntries(strScheduleId, dtSince, nMaxEntries));
		}

		/// <summary>
		/// Adds a journal entry to the named schedule. If the user is not connected, then an exception will be thrown.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strScheduleId">The schedule id.</param>
		/// <param name="strMessageText">The message text.</param>
		public override void AddJournalEntry(UserToken user, string strScheduleId, string strMessageText)
		{
			// The cached path always throws InvalidOperationException, so an entry cannot be added
			// offline or after a failed live call.
			AuthenticatedExecute(user, userValid => AddLiveJournalEntry(userValid, strScheduleId, strMessageText),
				userValid => AddCachedJournalEntry(strScheduleId, strMessageText));
		}

		/// <summary>
		/// Updates the user's settings on the server.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="settings">The user's settings.</param>
		public override void UpdateUserSettings(UserToken user, UserSettings settings)
		{
			var userValid = GetValidUser(user);
			// The cache is written first and takes the settings' LastModified as its version, so
			// the local copy survives a failed upload and GetUserSettings later finds it newer and
			// retries the upload.
			UpdateCachedUserSettings(userValid, settings);
			if (userValid.IsConnected)
			{
				try
				{
					LiveExecute(() => UpdateLiveSettingsForUser(userValid, settings));
				}
				catch (InvalidOperationException)
				{
				}
			}
		}

		/// <summary>
		/// Gets the active advertisement.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="culture">The culture of the advertisement to be retrieved.</param>
		/// <param name="strFormat">The format of the returned content.</param>
		/// <returns>An XML reader of the advertisement content transformed to the requested format.</returns>
		public override XmlReader GetActiveAdvertisement(UserToken user, Culture culture, string strFormat)
		{
			// Offline, or after a failed live call, the result is null.
			return AuthenticatedExecute(user, userValid => GetLiveActiveAdvertisement(userValid, culture, strFormat),
				userValid => GetCachedActiveAdvertisement(culture, strFormat));
		}

		/// <summary>
		/// Gets the image with the specified image token.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <param name="strImageToken">The image token.</param>
		/// <returns>An image.</returns>
		public override byte[] GetImage(UserToken user, string strImageToken)
		{
			var userValid = GetValidUser(user);
			byte[] result = null;
			// A null image token returns null without touching the cache or the server.
			if (strImageToken != null)
			{
				// An empty token skips the cache lookup but still goes to the server when
				// connected.
				result = GetCachedImage(strImageToken);
				if (result == null && userValid.IsConnected)
				{
					try
					{
						result = LiveExecute(() => GetLiveImage(userValid, strImageToken));
					}
					catch (InvalidOperationException)
					{
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the information about the latest client available for install.
		/// </summary>
		/// <param name="user">A token that represents current user credentials.</param>
		/// <returns>The information about the latest client available for install.</returns>
		public override ClientUpgradeInfo GetClientUpgradeInfo(UserToken user)
		{
			var userValid = GetValidUser(user);
			ClientUpgradeInfo upgrade;
			Version serverClient = userValid.LatestClientVersion;
			Version runningClient = Assembly.GetExecutingAssembly().GetName().Version;
			// Version overloads != as a value comparison, so info is fetched whenever the server
			// announces any version other than the running one.
			if (serverClient != null && runningClient != serverClient && userValid.IsConnected)
			{
				try
				{
					upgrade = LiveExecute(() => GetLiveClientUpgradeInfo(userValid));
				}
				catch (InvalidOperationException)
				{
					// On a failed call the result names the running version with no download or
					// release-notes links.
					return new StockClientUpgradeInfo(runningClient, null, null);
				}
			}
			else
				upgrade = new StockClientUpgradeInfo(runningClient, null, null);
			return upgrade;
		}

		/// <summary>
		/// Occurs when the user profile changes on the server.
		/// </summary>
		public override event EventHandler<UserProfileChangedEventArgs> UserProfileChanged;

		/// <summary>
		/// Occurs when the user settings change on the server.
		/// </summary>
		public override event EventHandler<UserSettingsChangedEventArgs> UserSettingsChanged;

		/// <summary>
		/// Occurs when the latest client information changes on the server.
		/// </summary>
		public override event EventHandler<ClientUpgradeInfoChangedEventArgs> ClientUpgradeInfoChanged;

		/// <summary>
		/// Occurs when the available versions change on the server.
		/// </summary>
		public override event EventHandler AvailableVersionsChanged;

		/// <summary>
		/// Occurs when the available schedules change on the server.
		/// </summary>
		public override event EventHandler<AvailableSchedulesChangedEventArgs> AvailableSchedulesChanged;

		/// <summary>
		/// Occurs when the user's schedule subscriptions change on the server.
		/// </summary>
		public override event EventHandler<ScheduleSubscriptionsChangedEventArgs> ScheduleSubscriptionsChanged;

		#region Disposable infrastructure

		/// <summary>
		/// Frees managed resources.
		/// </summary>
		/// <param name="bDisposing">A value indicating whether the object is disposing of resources.</param>
		protected override void Dispose(bool bDisposing)
		{
			// The finally block makes sure base cleanup runs even if disposing the database
			// provider throws.
			try
			{
				// Only the database provider is owned here; tokens handed out are disposed by
				// their holders.
				if (bDisposing)
					DisposableUtility.Dispose(ref m_db);
			}
			finally
			{
				base.Dispose(bDisposing);
			}
		}

		#endregion

		#region Token

		/// <summary>
		/// Token returned to callers; it carries the credentials, the live WCF client or none, and
		/// the last server timestamps seen for each kind of cached data. The password is kept in
		/// the form passed to GetUserToken; CreateWcfService unprotects it before use.
		/// </summary>
		private class OurUserToken : UserToken
		{
			private readonly bool m_bIsGuest;
			private readonly string m_strUserName;
			private readonly string m_strPassword;
			private readonly SmartClientReadingsService m_service;
			/// <summary>
			/// Null means offline; the field is swapped only under m_lockClient, but IsConnected
			/// reads it without the lock.
			/// </summary>
			private ReadingsWcfServiceClient m_client;
			/// <summary>
			/// Also marks the token as not yet disposed: Dispose sets it to null so a second
			/// Dispose does nothing.
			/// </summary>
			private Object m_lockClient;
			private DateTime m_dtUserProfileVersion;
			private DateTime m_dtUserSettingsVersion;
			private DateTime m_dtAvailableSchedulesVersion;
			private DateTime m_dtAvailableVersionsVersion;
			private Version m_verLatestClient;

			public override string UserName
			{
				get { return m_strUserName; }
			}

			public override bool IsGuest
			{
				get { return m_bIsGuest; }
			}

			public ReadingsWcfServiceClient Client
			{
				get { return m_client; }
			}

			public DateTime UserProfileVersion
			{
				get
				{
					return m_dtUserProfileVersion;
				}
				internal set
				{
					// The profile version can only move forward; an older value throws
					// InvalidOperationException.
					if (value < m_dtUserProfileVersion)
						throw new InvalidOperationException();
					m_dtUserProfileVersion = value;
				}
			}

			public DateTime UserSettingsVersion
			{
				get
				{
					return m_dtUserSettingsVersion;
				}
				internal set
				{
					// Unlike the other versions this one can move backward, because
					// UpdateCachedUserSettings stores whatever LastModified the settings carry.
					m_dtUserSettingsVersion = value;
				}
			}

			public DateTime AvailableSchedulesVersion
			{
				get
				{
					return m_dtAvailableSchedulesVersion;
				}
				internal set
				{
					if (value < m_dtAvailableSchedulesVersion)
						throw new InvalidOperationException();
					m_dtAvailableSchedulesVersion = value;
				}
			}

			public DateTime AvailableVersionsVersion
			{
				get
				{
					return m_dtAvailableVersionsVersion;
				}
				internal set
				{
					if (value < m_dtAvailableVersionsVersion)
						throw new InvalidOperationException();
					m_dtAvailableVersionsVersion = value;
				}
			}

			public Version LatestClientVersion
			{
				get
				{
					return m_verLatestClient;
				}
				internal set
				{
					// A null value is rejected. While no version is stored, Version's less-than
					// operator compares against null and yields false, so the first value is
					// accepted; after that an older version throws.
					Verify.IsNotNull(value);
					if (value < m_verLatestClient)
						throw new InvalidOperationException();
					m_verLatestClient = value;
				}
			}

			public bool IsConnected
			{
				get
				{
					// A token created offline, or whose client was closed by the network handler,
					// reports false and sends callers to the cache.
					return m_client != null;
				}
			}

			#region Disposable infrastructure

			protected override void Dispose(bool bDisposing)
			{
				if (bDisposing)
				{
					if (m_lockClient != null)
					{
						// NetworkChange is static, so the handler must be removed here or the
						// event would keep the token alive and keep reconnecting it.
						NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
						CloseClient();
						m_lockClient = null;
					}
				}

				base.Dispose(bDisposing);
			}

			#endregion

			/// <summary>
			/// Offline tokens get a null client and default version dates; the network handler can
			/// later give them a client.
			/// </summary>
			internal OurUserToken(string strUserName, string strPassword, SmartClientReadingsService service,
				ReadingsWcfServiceClient client, bool bIsGuest, DateTime dtUserProfileVersion,
				DateTime dtUserSettingsVersion, DateTime dtAvailableSchedulesVersion, DateTime dtAvailableVersionsVersion,
				Version verLatestClient)
			{
				m_strUserName = strUserName;
				m_strPassword = strPassword;
				m_service = service;
				m_client = client;
				m_bIsGuest = bIsGuest;
				m_dtUserProfileVersion = dtUserProfileVersion;
				m_dtUserSettingsVersion = dtUserSettingsVersion;
				m_dtAvailableSchedulesVersion = dtAvailableSchedulesVersion;
				m_dtAvailableVersionsVersion = dtAvailableVersionsVersion;
				m_verLatestClient = verLatestClient;

				// The token watches network availability for its whole life to connect or
				// disconnect its client.
				NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

				m_lockClient = new Object();
			}

			private void CloseClient()
			{
				ReadingsWcfServiceClient client;
				// The client is taken out under the lock and closed outside it, so a slow Close
				// does not block a reconnect.
				lock (m_lockClient)
				{
					client = m_client;
					m_client = null;
				}

				if (client != null)
					client.Close();
			}

			private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
			{
				// Runs on a thread raised by the system when network availability changes.
				if (e.IsAvailable)
				{
					if (m_client == null)
					{
						ReadingsWcfServiceClient client = null;

						try
						{
							// Builds a fresh client with the stored credentials and probes it with
							// a metadata call; a failed probe leaves the local client set so it is
							// aborted below.
							client = m_service.CreateWcfService(m_strUserName, m_strPassword);

							// Re-connected, so refresh version information
							client.GetReadingsMetadata(Culture.Current.ToString());
							// Checked again under the lock: if another thread installed a client
							// meanwhile, this one is not installed, stays in the local variable
							// and is aborted below.
							lock (m_lockClient)
							{
								if (m_client == null)
								{
									m_client = client;
									client = null;
								}
							}
						}
						catch (InvalidOperationException)
						{
						}
						catch (TimeoutException)
						{
						}
						catch (CommunicationException)
						{
						}

						// Abort, not Close: a client that failed is faulted, and Close would throw.
						if (client != null)
							client.Abort();

						try
						{
							// After reconnecting, readings marked while offline are uploaded; an
							// upload failure is swallowed and the rows stay queued.
							if (IsConnected)
								m_service.SynchronizeOfflineContent(this);
						}
						catch (InvalidOperationException)
						{
						}
					}
				}
				else
				{
					// Losing the network closes the client, which turns the token into an offline
					// token.
					CloseClient();
				}
			}
		}

		#endregion

		#region Live

		private OurUserToken GetLiveUserToken(string strUserName, string strPassword)
		{
			OurUserToken result = null;

			// Describes the running client, OS and framework versions for the server.
			var info = new ClientInfoRequest
				{
					ClientVersion = Assembly.GetExecutingAssembly().GetName().Version,
					WindowsVersion = Environment.OSVersion.Version.ToString(),
					FrameworkVersion = Environment.Version
				};

			bool bNewVersion = true;
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// A count of zero means this exact combination of versions was never reported
					// from this cache, so it must be sent.
					bNewVersion = conn.ExecuteScalar<long>(c_strSqlGetApplicationVersions,
						"ClientVersion", info.ClientVersion.ToString(), "WindowsVersion",
						info.WindowsVersion, "FrameworkVersion", info.FrameworkVersion.ToString()) == 0;
				}
			}

			bool bSentClientInfo = false;
			ReadingsWcfServiceClient client = null;
			try
			{
				// The metadata call doubles as the credential check; bad credentials arrive as
				// MessageSecurityException.
				client = CreateWcfService(strUserName, strPassword);
				var ri = client.GetReadingsMetadata(Culture.Current.Name.ToString());
				if (bNewVersion)
				{
					client.SetClientInfo(info);
					bSentClientInfo = true;
				}
				// A user named "Guest" gets a guest token; the token starts with the server's
				// current timestamps.
				result = new OurUserToken(strUserName, strPassword, this, client, strUserName == "Guest",
					ri.UserProfileVersion, ri.UserSettingsVersion, ri.AvailableSchedulesVersion, ri.AvailableVersionsVersion,
					ri.LatestClientVersion);
			}
			catch (MessageSecurityException e)
			{
				// Abort rather than Close because the client may be faulted after a failed call.
				if (client != null)
					client.Abort();
				throw new InvalidUserNameOrPasswordException(OurMessages.AccessDenied, e);
			}
			catch (TimeoutException e)
			{
				if (client != null)
					client.Abort();
				Log.Warn("Unable to get a valid user token from the server: {0}", e);
			}
			catch (CommunicationException e)
			{
				if (client != null)
					client.Abort();
				Log.Warn("Unable to get a valid user token from the server: {0}", e);
			}

			// Guest credentials are never stored, so an offline guest relies on the fixed token in
			// GetCachedUserToken.
			if (result != null && !result.IsGuest)
			{
				// Successfully connected, so update the cached user credentials
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						// Update first and insert only when no row changed, keeping one Users row
						// per name since the table has no unique key.
						if (conn.ExecuteNonQuery(c_strSqlUpdateUserCredentials,
							"UserName", strUserName, "Password", strPassword) == 0)
						{
							conn.ExecuteNonQuery(c_strSqlAddUserCredentials,
							   "UserName", strUserName, "Password", strPassword);
						}
						// The versions are recorded only after a successful send, so a failed
						// report is retried on the next sign-in; guests are never recorded and
						// report on each sign-in.
						if (bSentClientInfo)
						{
							conn.ExecuteNonQuery(c_strSqlAddApplicationVersions, "ClientVersion", info.ClientVersion.ToString(),
								"WindowsVersion", info.WindowsVersion, "FrameworkVersion", info.FrameworkVersion.ToString());
						}
						conn.CommitTransaction();
					}
				}
			}

			return result;
		}

		private UserProfile GetLiveUserProfile(OurUserToken user)
		{
			UserProfileResponse info = user.Client.GetUserProfile();
			if (info != null)
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						// Zero updated rows means no Users row exists for this name, and the
						// profile is not cached.
						if (conn.ExecuteNonQuery(c_strSqlUpdateUserProfile,
							"UserName", user.UserName, "DisplayName", info.DisplayName,
							"CountryCode", info.DisplayLocation.CountryCode, "State", info.DisplayLocation.State,
							"City", info.DisplayLocation.City, "ImageToken", info.ImageToken,
							"ProfileVersion", info.LastModified) != 0)
						{
							Log.Info("Updating user profile cache.");
						}
						else
						{
							// this would probably mean a bug
							Log.Info("Unable to find user. Profile not updated");
						}
						conn.CommitTransaction();
					}
				}
				// The token's profile version advances even when the cache update matched no row.
				user.UserProfileVersion = info.LastModified;
			}

			return info == null ? null : new StockUserProfile(info.DisplayName, new StockLocation(info.DisplayLocation.CountryCode, info.DisplayLocation.State, info.DisplayLocation.City), info.ImageToken, info.LastModified);
		}

		private AvailableSchedules GetLiveAvailableSchedules(OurUserToken user, Culture culture)
		{
			AvailableSchedulesResponse resp = user.Client.GetAvailableSchedules(culture.Name.ToString());

			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// All schedules and all cached reading content are discarded before the fresh
					// list is written, inside one transaction.
					conn.ExecuteNonQuery(c_strSqlClearScheduleInfo);
					conn.ExecuteNonQuery(c_strSqlClearReadingContent);
					foreach (var sched in resp.Schedules)
					{
						conn.ExecuteNonQuery(c_strSqlAddScheduleInfo,
							"ScheduleId", sched.Id, "DisplayName", sched.DisplayName,
							"Priority", sched.Priority, "Description", sched.Description,
							"FirstReadingStartTime", sched.FirstReadingStartTime,
							"LastReadingStartTime", sched.LastReadingStartTime);
						// Subscription flags are upserted per user and schedule.
						if (conn.ExecuteNonQuery(c_strSqlUpdateUserScheduleSubscription, "IsSubscribed", sched.IsSubscribed,
							"ScheduleId", sched.Id, "UserName", user.UserName) == 0)
						{
							conn.ExecuteNonQuery(c_strSqlAddUserScheduleSubscription, "IsSubscribed", sched.IsSubscribed,
								"ScheduleId", sched.Id, "UserName", user.UserName);
						}
						// Each schedule's version links are rebuilt from the response;
						// GetLiveAvailableVersions and the cached versions read these links.
						conn.ExecuteNonQuery(c_strSqlClearVersionsForSchedule, "ScheduleId", sched.Id);
						foreach (var version in sched.Versions)
							conn.ExecuteNonQuery(c_strSqlAddVersionForSchedule, "ScheduleId", sched.Id, "VersionId", version);
					}
					// The schedules date is stored in the Users row so the cached path can compare
					// it with the token after a restart.
					conn.ExecuteNonQuery(c_strSqlUpdateAvailableSchedulesVersion, "UserName", user.UserName,
					   "AvailableSchedulesVersion", resp.DateModified);
					conn.CommitTransaction();
				}
			}
			// The token is updated only after the commit; the setter throws if the date is older
			// than the stored one.
			user.AvailableSchedulesVersion = resp.DateModified;

			var schedules = resp.Schedules.Select(response => (ScheduleInfo) new StockScheduleInfo(response.Id, response.DisplayName, response.Priority, response.IsSubscribed,
				response.FirstReadingStartTime, response.LastReadingStartTime, response.Description, response.Versions)).ToList();
			// Live and cached results use the same ordering, so the list looks the same online and
			// offline.
			schedules.Sort((left, right) => CompareSchedules(culture, left, right));
			return new StockAvailableSchedules(resp.DateModified, schedules);
		}

		private static int CompareSchedules(Culture culture, ScheduleInfo left, ScheduleInfo right)
		{
			// Nulls sort last. Otherwise lower priority comes first, then culture-aware display
			// name, then earliest first reading; e.g. priorities 1 and 3 give -2, so the
			// priority-1 schedule comes first.
			if (left == null)
			{
				if (right == null)
					return 0;
				return 1;
			}
			if (right == null)
				return -1;
			var result = left.Priority - right.Priority;
			if (result != 0)
				return result;
			result = culture.StringComparer.Compare(left.DisplayName, right.DisplayName);
			if (result != 0)
				return result;
			return left.FirstReadingStartTime.CompareTo(right.FirstReadingStartTime);
		}

		private AvailableVersions GetLiveAvailableVersions(OurUserToken user, Culture culture,
			string strScheduleId)
		{
			// All versions for the culture are fetched and cached, then narrowed to this schedule.
			var versions = user.Client.GetAvailableVersions(culture.Name.ToString());
			var listVersions = new List<int>();
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					CacheAvailableVersionsResponse(conn, versions);
					// The schedule's version ids come from the links stored by
					// GetLiveAvailableSchedules; if those were never cached, the returned list is
					// empty.
					using (var records = conn.ExecuteReader(c_strSqlGetVersionIdsForSchedule, "ScheduleId", strScheduleId))
					{
						while (records.Read())
							listVersions.Add(records.GetValue<int>(0));
					}
					conn.ExecuteNonQuery(c_strSqlUpdateAvailableVersionsVersion, "UserName", user.UserName,
						"AvailableVersionsVersion", versions.DateModified);
					conn.CommitTransaction();
				}
			}
			// The token's version date is advanced only after the commit.
			user.AvailableVersionsVersion = versions.DateModified;

			return new StockAvailableVersions(versions.DateModified, versions.Versions.Where(info => listVersions.Contains(info.Id)).Select(response => (VersionInfo) new StockVersionInfo(response.Id, response.Title, response.Name, response.Description, response.ImageToken)));
		}

		/// <summary>
		/// Runs on the caller's connector and within the caller's transaction; it upserts each
		/// version by id.
		/// </summary>
		private void CacheAvailableVersionsResponse(Connector conn, AvailableVersionsResponse versions)
		{
			foreach (var version in versions.Versions)
			{
				if (conn.ExecuteNonQuery(c_strSqlUpdateVersionInfo,
					"VersionId", version.Id, "DisplayTitle", version.Title, "Name", version.Name,
					"Description", version.Description, "ImageToken", version.ImageToken) == 0)
				{
					conn.ExecuteNonQuery(c_strSqlAddVersionInfo,
						"VersionId", version.Id, "DisplayTitle", version.Title, "Name", version.Name,
						"Description", version.Description, "ImageToken", version.ImageToken);
				}
			}
		}

		private ReadOnlyCollection<ReadingInfo> GetLiveActiveReadings(OurUserToken user, Culture culture,
			string strScheduleId)
		{
			var readings = user.Client.GetActiveReadings(culture.Name.ToString(), strScheduleId);

			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// The schedule's cached readings are replaced by the server's list.
					conn.ExecuteNonQuery(c_strSqlClearReadingInfo, "ScheduleId", strScheduleId);
					foreach (var reading in readings)
					{
						conn.ExecuteNonQuery(c_strSqlAddReadingInfo, "ScheduleId", strScheduleId,
							"ReadingId", reading.ReadingId, "DisplayName", reading.DisplayName, "StartTime", reading.StartTime,
							"Reference", reading.Reference);
					}
					// Content rows whose reading no longer exists in any schedule are pruned in
					// the same transaction.
					conn.ExecuteNonQuery(c_strSqlClearOldReadingContent, "ScheduleId", strScheduleId);
					conn.CommitTransaction();
				}
			}
			var collReadings = readings.Select(response => (ReadingInfo) new StockReadingInfo(response.DisplayName, response.StartTime, response.ReadingId, response.ScheduleId, response.Reference)).ToList().AsReadOnly();

			// Content for the returned readings is downloaded on a background worker, so this
			// method returns without waiting.
			var worker = new BackgroundWorker();
			worker.DoWork += (c, e) =>
			{
				try
				{
					// These calls may go to the server again and may fall back to the cache like
					// any other caller.
					var versions = GetAvailableVersions(user, culture, strScheduleId);
					var settings = GetUserSettings(user);
					// Uses the version named in the user's settings, or the first available
					// version when none matches; with no versions CacheFutureReadings returns at
					// once.
					var version = versions.Versions.FirstOrDefault(info => info.Name == settings.ActiveVersionName);
					if (version == null && versions.Versions.Count > 0)
						version = versions.Versions[0];
					CacheFutureReadings(user, strScheduleId, version, collReadings);
				}
				catch (Exception ex)
				{
					// Any failure during prefetch is only logged, since no caller waits for this
					// work.
					Log.Info("Exception occurred while downloading future readings: {0}", ex.Message);
				}
			};
			worker.RunWorkerAsync();

			return collReadings;
		}

		private void CacheFutureReadings(OurUserToken user, string strScheduleId, VersionInfo version,
			IEnumerable<ReadingInfo> seqReadings)
		{
			// Nothing is cached without a schedule and a version.
			if (strScheduleId == null || version == null)
				return;

			bool bCached;
			foreach (var reading in seqReadings)
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.OpenConnection())
					{
						// A first check outside a transaction avoids downloading content that is
						// already stored.
						bCached = conn.ExecuteScalar<long>(c_strSqlGetReadingIdContentCount, "ReadingId", reading.Id,
							"VersionId", version.Id) != 0;
					}
				}
				if (!bCached)
				{
					// Prefetched content is always requested in the xaml-flow-doc format, and this
					// call does not go through LiveExecute, so WCF errors reach the worker's catch
					// unchanged.
					var xmlReading = user.Client.GetReadingContent(strScheduleId, version.Id, reading.StartTime,
						"xaml-flow-doc");
					if (xmlReading != null)
					{
						using (var conn = m_db.GetConnector())
						{
							using (conn.BeginTransaction())
							{
								// Checked again inside the transaction because another download
								// may have stored the same reading while this one was running.
								bCached = conn.ExecuteScalar<long>(c_strSqlGetReadingIdContentCount, "ReadingId", reading.Id,
									"VersionId", version.Id) != 0;
								if (!bCached)
								{
									Log.Debug("Caching future reading {0} for the schedule {1}, version {2}.", reading.DisplayName, strScheduleId, version.Title);
									conn.ExecuteNonQuery(c_strSqlAddReadingContent, "ReadingId", reading.Id,
										"VersionId", version.Id, "Content", xmlReading.OuterXml);
									// The commit happens only when a row was inserted; otherwise
									// the transaction is disposed without changes.
									conn.CommitTransaction();
								}
							}
						}
					}
				}
			}
		}

		private static ReadOnlyCollection<ReadingInfo> GetLiveNextSubscribedReadings(OurUserToken user, Culture culture)
		{
			// Next subscribed readings come straight from the server and are never cached.
			var readings = user.Client.GetNextSubscribedReadings(culture.Name.ToString());
			return (from response in readings
					select (ReadingInfo) new StockReadingInfo(response.DisplayName, response.StartTime, response.ReadingId, response.ScheduleId, response.Reference)).ToList().AsReadOnly();
		}

		private XmlReader GetLiveReadingContent(OurUserToken user, string strScheduleId, int nVersionId, DateTime dtReadingStart, string strFormat)
		{
			Log.Debug("Start downloading reading content.");
			var result = user.Client.GetReadingContent(strScheduleId, nVersionId, dtReadingStart, strFormat);
			Log.Debug("Finished downloading reading content.");
			if (result != null)
			{
				// The content is stored as its outer XML text so GetCachedReadingContent can parse
				// it later.
				var strXml = result.OuterXml;

				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						// Content is keyed by reading id, which is looked up from the cached
						// Readings rows by schedule and start time; without such a row nothing is
						// stored.
						var nReadingId = conn.ExecuteScalar<int?>(c_strSqlGetReadingIdForScheduleStartTime, "ScheduleId", strScheduleId, "StartTime", dtReadingStart);
						if (nReadingId != null)
						{
							// Update, then insert if no row existed, keeping one content row per
							// reading and version.
							if (conn.ExecuteNonQuery(c_strSqlUpdateReadingContent, "ReadingId", nReadingId, "VersionId", nVersionId, "Content", strXml) == 0)
								conn.ExecuteNonQuery(c_strSqlAddReadingContent, "ReadingId", nReadingId, "VersionId", nVersionId, "Content", strXml);
						}
						conn.CommitTransaction();
					}
				}
			}
			// The caller gets a reader over the downloaded node itself.
			return result != null ? new XmlNodeReader(result) : null;
		}

		private ScheduleState GetLiveScheduleState(OurUserToken user, string strScheduleId)
		{
			var resp = user.Client.GetScheduleState(strScheduleId);
			// The response is cached before the state object is built.
			CacheScheduleState(user, resp, strScheduleId);
			return new StockScheduleState(resp.LastCompletedReadingStart, resp.ReadingsCompleted, resp.ReadersTotalCount, resp.ReadersBehindScheduleCount);
		}

		private void CacheScheduleState(OurUserToken user, ScheduleStateResponse state, string strScheduleId)
		{
			// A null state is ignored.
			if (state != null)
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						// The user's progress is stored only when the last completed reading is
						// cached; the schedule-wide reader counts are written either way.
						var nReadingId = conn.ExecuteScalar<int?>(c_strSqlGetReadingIdForScheduleStartTime, "ScheduleId", strScheduleId, "StartTime", state.LastCompletedReadingStart);
						if (nReadingId != null)
						{
							if (conn.ExecuteNonQuery(c_strSqlUpdateUserScheduleState,
							  "LastCompletedReadingId", nReadingId, "ReadingsCompleted", state.ReadingsCompleted,
							  "ScheduleId", strScheduleId, "UserName", user.UserName) == 0)
								conn.ExecuteNonQuery(c_strSqlAddUserScheduleState, "LastCompletedReadingId", nReadingId,
								  "ReadingsCompleted", state.ReadingsCompleted, "ScheduleId", strScheduleId, "UserName", user.UserName);
						}
						// This update affects only a Schedules row that is already cached.
						conn.ExecuteNonQuery(c_strSqlUpdateScheduleState,
							"ScheduleId", strScheduleId, "ReadersTotalCount", state.ReadersTotalCount,
							"ReadersBehindScheduleCount", state.ReadersBehindScheduleCount);
						conn.CommitTransaction();
					}
				}
			}
		}

		private ScheduleReaders GetLiveScheduleReaders(OurUserToken user, string strScheduleId)
		{
			var resp = user.Client.GetScheduleReaders(strScheduleId);
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// The schedule's reader rows are replaced by the server's list.
					conn.ExecuteNonQuery(c_strSqlClearScheduleReader, "ScheduleId", strScheduleId);
					foreach (var reader in resp.Readers)
					{
						conn.ExecuteNonQuery(c_strSqlAddScheduleReader, "ScheduleId", strScheduleId,
							"LocationLongitude", reader.Lon, "LocationLatitude", reader.Lat, "Status", reader.S);
					}
					conn.CommitTransaction();
				}
			}
			// The state embedded in the readers response is cached the same way as
			// GetScheduleState's.
			CacheScheduleState(user, resp.State, strScheduleId);
			return new StockScheduleReaders(new StockScheduleState(resp.State.LastCompletedReadingStart, resp.State.ReadingsCompleted,
				resp.State.ReadersTotalCount, resp.State.ReadersBehindScheduleCount), from reader in
					resp.Readers select ScheduleReaderFromResponse(reader));
		}

		private static ScheduleReader ScheduleReaderFromResponse(Rdr reader)
		{
			// The factory takes latitude first; a zero status maps to GoodStanding and any other
			// value to NotInGoodStanding.
			return new StockScheduleReader(reader.Lat, reader.Lon,
				reader.S == 0 ? ReaderScheduleStatus.GoodStanding : ReaderScheduleStatus.NotInGoodStanding);
		}

		private UserSettings GetLiveUserSettings(OurUserToken user)
		{
			var settings = user.Client.GetUserSettings();
			var result = StockUserSettings.Create(settings.Value, settings.LastModified);
			// Caching also sets the token's settings version to the server's LastModified.
			UpdateCachedUserSettings(user, result);

			return result;
		}

		private ReadOnlyCollection<JournalEntry> GetLiveJournalEntries(OurUserToken user, string strScheduleId, DateTime dtSince, int nMaxEntries)
		{
			// get the locally cached newest journal message
			DateTime? dtNewest = null;
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// The newest cached entry time decides whether only newer entries need to come
					// from the server.
					dtNewest = conn.ExecuteScalar<DateTime?>(c_strSqlGetMostRecentJournalEntryTimePosted, "ScheduleId", strScheduleId);
				}
			}

			var listEntries = new List<JournalEntry>();
			// When the cache already reaches past dtSince, only entries after the newest cached
			// one are fetched and the rest is filled from the cache. Example: max 20 and 5 new
			// entries give nMore 15, so up to the newest 15 cached entries after dtSince are put
			// in front of the 5 new ones.
			if (dtNewest != null && dtNewest > dtSince)
			{
				listEntries = ConvertJournalEntryResponse(user.Client.GetJournalEntries(strScheduleId, dtNewest.Value, nMaxEntries));
				int nMore = nMaxEntries - listEntries.Count;
				IEnumerable<JournalEntry> seqSaved = null;
				// The cached entries are read before CacheLiveEntries runs, because that call
				// prunes the same table.
				if (nMore > 0)
					seqSaved = GetCachedJournalEntries(strScheduleId, dtSince, nMore);
				CacheLiveEntries(listEntries, strScheduleId, nMaxEntries);
				if (seqSaved != null)
					listEntries.InsertRange(0, seqSaved);
			}
			else
			{
				// Otherwise the whole range comes from the server and replaces the cached window.
				listEntries = ConvertJournalEntryResponse(user.Client.GetJournalEntries(strScheduleId, dtSince, nMaxEntries));
				CacheLiveEntries(listEntries, strScheduleId, nMaxEntries);
			}
			return listEntries.AsReadOnly();
		}

		private void CacheLiveEntries(List<JournalEntry> listEntries, string strScheduleId, int nMaxEntries)
		{
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// The newest (max minus new count) existing entries are kept and the rest
					// deleted, then the new ones are added; e.g. max 20 with 5 new keeps the
					// newest 15 old entries. Rows are matched by TimePosted, so entries sharing a
					// time with a kept one also stay.
					conn.ExecuteNonQuery(c_strSqlClearJournalEntriesForSchedule, "ScheduleId", strScheduleId, "MaxEntries", nMaxEntries - listEntries.Count);
					foreach (var je in listEntries)
					{
						conn.ExecuteNonQuery(c_strSqlAddJournalEntryForSchedule, "ScheduleId", strScheduleId,
							"UserDisplayName", je.UserDisplayName, "CountryCode", je.UserDisplayLocation.CountryCode,
							"State", je.UserDisplayLocation.State, "City", je.UserDisplayLocation.City,
							"TimePosted", je.TimePosted, "MessageText", je.MessageText, "ImageToken", je.UserImageToken,
							"LocationLongitude", je.UserScheduleReader.LocationLongitude, "LocationLatitude", je.UserScheduleReader.LocationLatitude,
							"Status", je.UserScheduleReader.Status);
					}
					conn.CommitTransaction();
				}
			}
		}

		private List<JournalEntry> ConvertJournalEntryResponse(IEnumerable<JournalEntryResponse> seqResponse)
		{
			// Each server entry is mapped to a stock journal entry with its location and reader
			// status.
			return (from response in seqResponse
					select (JournalEntry) new StockJournalEntry(response.UserDisplayName,
						new StockLocation(response.UserDisplayLocation.CountryCode, response.UserDisplayLocation.State, response.UserDisplayLocation.City),
						ScheduleReaderFromResponse(response.UserScheduleReader), response.TimePosted, response.MessageText, response.UserImageToken)).ToList();
		}

		private ScheduleState MarkLiveReadingAsReadForUser(OurUserToken user, string strScheduleId, DateTime dtReadingStart)
		{
			var state = user.Client.MarkReadingAsReadForUser(strScheduleId, dtReadingStart);

			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// Marking a reading as read also marks the schedule as subscribed in the
					// cache; the on-change-only update does not insert a missing row.
					conn.ExecuteNonQuery(c_strSqlUpdateUserScheduleSubscriptionOnChangeOnly, "IsSubscribed", true,
						"ScheduleId", strScheduleId, "UserName", user.UserName);
					conn.CommitTransaction();
				}
			}

			// The server's new state replaces the cached progress and counts.
			CacheScheduleState(user, state, strScheduleId);
			return new StockScheduleState(state.LastCompletedReadingStart, state.ReadingsCompleted, state.ReadersTotalCount, state.ReadersBehindScheduleCount);
		}

		private static VoidType AddLiveJournalEntry(OurUserToken user, string strScheduleId, string strMessageText)
		{
			user.Client.AddJournalEntry(strScheduleId, strMessageText);
			// VoidType lets a method without a result fit AuthenticatedExecute's generic
			// signature.
			return VoidType.Value;
		}

		private static VoidType UpdateLiveSettingsForUser(OurUserToken user, UserSettings settings)
		{
			// Settings travel to the server as an XML element.
			user.Client.UpdateUserSettings(settings.AsXmlElement());
			return VoidType.Value;
		}

		private static XmlReader GetLiveActiveAdvertisement(OurUserToken user, Culture culture,
			string strFormat)
		{
			var ad = user.Client.GetActiveAdvertisement(culture.Name.ToString(), strFormat);
			// Advertisements are never cached.
			return ad != null ? new XmlNodeReader(ad) : null;
		}

		private byte[] GetLiveImage(OurUserToken user, string strImageToken)
		{
			var image = user.Client.GetImage(strImageToken);
			if (image != null)
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						// A plain insert, since this runs only after GetCachedImage found no row
						// for the token.
						conn.ExecuteNonQuery(c_strSqlAddCachedImage,
							"ImageToken", strImageToken, "Image", image, "LastAccess", DateTime.UtcNow);
						conn.CommitTransaction();
					}
				}
			}
			return image;
		}

		private static ClientUpgradeInfo GetLiveClientUpgradeInfo(OurUserToken user)
		{
			var version = user.Client.GetLatestClientVersion();
			// The setter throws InvalidOperationException if the server reports an older version
			// than the token holds; callers catch it like a failed call.
			user.LatestClientVersion = version.AssemblyVersion;
			return new StockClientUpgradeInfo(version.AssemblyVersion, version.DownloadUrl, version.ReleaseNotesUrl);
		}

		#endregion

		#region Cached

		private UserToken GetCachedUserToken(string strUserName, string strPassword)
		{
			// Maybe connected previously by this exact user. If not, "no network connection" error.
			if (strUserName == "Guest")
				return new OurUserToken(strUserName, "", this, null, true, new DateTime(), new DateTime(),
					new DateTime(), new DateTime(), null);

			UserToken result;
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// The Users row is written by GetLiveUserToken after each successful non-guest
					// connection.
					using (var records = conn.ExecuteReader(c_strSqlGetUserCredentials, "UserName", strUserName))
					{
						if (records.Read())
						{
							string strPasswordCached;
							DateTime dtUserProfileVersion, dtUserSettingsVersion, dtAvailableSchedulesVersion,
								dtAvailableVersionsVersion;
							records.GetValues(out strPasswordCached, out dtUserProfileVersion, out dtUserSettingsVersion,
								out dtAvailableSchedulesVersion, out dtAvailableVersionsVersion);
							// Both passwords must be non-empty and equal after unprotecting.
							if (!String.IsNullOrEmpty(strPasswordCached) && !String.IsNullOrEmpty(strPassword) &&
								ProtectedDataUtility.Unprotect(strPasswordCached) == ProtectedDataUtility.Unprotect(strPassword))
							{
								// An offline token starts with the stored version dates and no
								// latest client version.
								result = new OurUserToken(strUserName, strPassword, this, null, false, dtUserProfileVersion,
									dtUserSettingsVersion, dtAvailableSchedulesVersion, dtAvailableVersionsVersion, null);
							}
							else
							{
								// A stored password that does not match means bad credentials;
								// with no stored password the failure is reported as
								// InvalidOperationException, which GetUserToken does not catch.
								if (!String.IsNullOrEmpty(strPasswordCached))
									throw new InvalidUserNameOrPasswordException();
								throw new InvalidOperationException();
							}
						}
						else
						{
							// A user never seen online cannot sign in offline; the
							// InvalidOperationException reaches GetUserToken's caller.
							throw new InvalidOperationException();
						}
					}
				}
			}
			return result;
		}

		private UserProfile GetCachedUserProfile(OurUserToken user)
		{
			// These defaults are returned when the user has no row, so the profile is empty and
			// dated at DateTime's minimum.
			var displayName = "";
			var strCountryCode = "";
			var strState = "";
			var strCity = "";
			string strImageToken = null;
			var lastModified = new DateTime();

			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					using (var records = conn.ExecuteReader(c_strSqlGetUserProfile, "UserName", user.UserName))
					{
						if (records.Read())
						{
							records.GetValues(out displayName, out strCountryCode, out strState, out strCity,
								out strImageToken, out lastModified);
						}
					}
				}
			}

			return new StockUserProfile(displayName, new StockLocation(strCountryCode, strState, strCity), strImageToken, lastModified);
		}

		private AvailableSchedules GetCachedAvailableSchedules(OurUserToken user, Culture culture)
		{
			var schedules = new List<ScheduleInfo>();
			DateTime? lastModified = null;
			using (var conn = m_db.GetConnector())
			{
				// A transaction gives one consistent view across the several queries below.
				using (conn.BeginTransaction())
				{
					using (var reader = conn.ExecuteReader(c_strSqlGetSchedules))
					{
						// The schedules date is read while the reader is open, on the same
						// connector.
						lastModified = conn.ExecuteScalar<DateTime?>(c_strSqlGetAvailableSchedulesVersion, "UserName", user.UserName);
						while (reader.Read())
						{
							string strScheduleId, strDisplayName, strDescription;
							int nPriority;
							DateTime dtFirstReading, dtLastReading;
							reader.GetValues(out strScheduleId, out strDisplayName, out nPriority, out strDescription,
								out dtFirstReading, out dtLastReading);
							// A schedule with no cached subscription row counts as not subscribed.
							bool bSubscribed = conn.ExecuteScalar<bool?>(c_strSqlGetUserScheduleSubscription,
								"ScheduleId", strScheduleId, "UserName", user.UserName) ?? false;
							var listVersions = new List<int>();
							using (var records = conn.ExecuteReader(c_strSqlGetVersionIdsForSchedule, "ScheduleId", strScheduleId))
							{
								while (records.Read())
									listVersions.Add(records.GetValue<int>(0));
							}
							schedules.Add(new StockScheduleInfo(strScheduleId, strDisplayName, nPriority, bSubscribed, dtFirstReading, dtLastReading, strDescription, listVersions));
						}
					}
				}
			}

			// Same ordering as the live result.
			schedules.Sort((left, right) => CompareSchedules(culture, left, right));

			// With no stored date the result carries the default DateTime, which the staleness
			// checks treat as older than any server version.
			return new StockAvailableSchedules(lastModified ?? new DateTime(), schedules);
		}

		private AvailableVersions GetCachedAvailableVersions(OurUserToken user, Culture culture,
			string strScheduleId)
		{
			var versions = new List<VersionInfo>();
			DateTime? lastModified = null;
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// Versions are joined through the schedule's links, so only versions linked to
					// this schedule are returned.
					using (var reader = conn.ExecuteReader(c_strSqlGetVersionsForSchedule, "ScheduleId", strScheduleId))
					{
						// A missing Users row or date gives the default DateTime below.
						lastModified = conn.ExecuteScalar<DateTime?>(c_strSqlGetAvailableVersionsVersion, "UserName", user.UserName);
						while (reader.Read())
						{
							int nVersionId;
							string strDisplayTitle, strName, strDescription, strImageToken;
							reader.GetValues(out nVersionId, out strDisplayTitle, out strName, out strDescription, out strImageToken);
							versions.Add(new StockVersionInfo(nVersionId, strDisplayTitle, strName, strDescription, strImageToken));
						}
					}
				}
			}

			return new StockAvailableVersions(lastModified ?? new DateTime(), versions);
		}

		private ReadOnlyCollection<ReadingInfo> GetCachedActiveReadings(OurUserToken user, Culture culture,
			string strScheduleId)
		{
			var readings = new List<ReadingInfo>();

			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// The query has no order clause, so readings come back in the database's row
					// order.
					using (var records = conn.ExecuteReader(c_strSqlGetReadingsForSchedule, "ScheduleId", strScheduleId))
					{
						while (records.Read())
						{
							string strDisplayName;
							DateTime dtStartTime;
							int nReadingId;
							string strReference;
							records.GetValues(out nReadingId, out strDisplayName, out dtStartTime, out strReference);
							readings.Add(new StockReadingInfo(strDisplayName, dtStartTime, nReadingId, strScheduleId, strReference));
						}
					}
				}
			}
			return readings.AsReadOnly();
		}

		private ReadOnlyCollection<ReadingInfo> GetCachedNextSubscribedReadings(Culture culture)
		{
			// Always empty: next subscribed readings have no cached form.
			return new List<ReadingInfo>().AsReadOnly();
		}

		private XmlReader GetCachedReadingContent(string strScheduleId, int nVersionId, DateTime dtReadingStart, string strFormat)
		{
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// The cached Readings row maps schedule and start time to a reading id; with
					// none, null is returned.
					var nReadingId = conn.ExecuteScalar<int?>(c_strSqlGetReadingIdForScheduleStartTime, "ScheduleId", strScheduleId, "StartTime", dtReadingStart);
					if (nReadingId != null)
					{
						var strReading = conn.ExecuteScalar<string>(c_strSqlGetReadingContent,
						   "ReadingId", nReadingId, "VersionId", nVersionId);
						if (!String.IsNullOrEmpty(strReading))
						{
							// External resolution is disabled and the reader closes the string
							// reader it owns when closed.
							return XmlReader.Create(new StringReader(strReading), new XmlReaderSettings { XmlResolver = null, CloseInput = true });
						}
					}
				}
			}
			return null;
		}

		private ScheduleState GetCachedScheduleState(OurUserToken user, string strScheduleId)
		{
			var nTotalReadersCount = 0;
			var nReadersBehindScheduleCount = 0;
			var lastCompleted = new DateTime();
			var readingsCompleted = 0;

			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// Joining with Readings turns the last completed reading id back into its
					// start time; without that reading cached, the defaults of zero and DateTime's
					// minimum remain.
					using (var records = conn.ExecuteReader(c_strSqlGetUserScheduleState, "ScheduleId", strScheduleId, "UserName", user.UserName))
					{
						if (records.Read())
						{
							records.GetValues(out lastCompleted, out readingsCompleted);
						}
					}

					using (var records = conn.ExecuteReader(c_strSqlGetScheduleState, "ScheduleId", strScheduleId))
					{
						if (records.Read())
						{
							records.GetValues(out nTotalReadersCount, out nReadersBehindScheduleCount);
						}
					}
				}
			}
			return new StockScheduleState(lastCompleted, readingsCompleted, nTotalReadersCount, nReadersBehindScheduleCount);
		}

		private ScheduleReaders GetCachedScheduleReaders(OurUserToken user, string strScheduleId)
		{
			var readers = new List<ScheduleReader>();
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					using (var records = conn.ExecuteReader(c_strSqlGetScheduleReaders, "ScheduleId", strScheduleId))
					{
						while (records.Read())
						{
							float rLongitude, rLatitude;
							int nStatus;
							// Columns are read longitude first and passed to the factory latitude
							// first.
							records.GetValues(out rLongitude, out rLatitude, out nStatus);
							readers.Add(ScheduleReaderFromCachedData(rLatitude, rLongitude, nStatus));
						}
					}
				}
			}
			// The state is read through its own connector after this one is closed.
			return new StockScheduleReaders(GetCachedScheduleState(user, strScheduleId), readers);
		}

		private static StockScheduleReader ScheduleReaderFromCachedData(float rLatitude, float rLongitude, int nStatus)
		{
			return new StockScheduleReader(rLatitude, rLongitude,
				nStatus == 0 ? ReaderScheduleStatus.GoodStanding : ReaderScheduleStatus.NotInGoodStanding);
		}

		private UserSettings GetCachedUserSettings(OurUserToken user)
		{
			DateTime dtVersion;
			UserSettings result;
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// A missing version gives the default DateTime, so any server version is
					// newer.
					dtVersion = conn.ExecuteScalar<DateTime?>(c_strSqlGetUserSettingsVersion, "UserName", user.UserName) ?? new DateTime();
					// The stored settings XML is parsed back into a settings object carrying the
					// stored version.
					result = StockUserSettings.Create(XmlUtility.ReadElement(conn.ExecuteScalar<string>(c_strSqlGetUserSettings, "UserName", user.UserName)), dtVersion);
				}
			}

			return result;
		}

		private ReadOnlyCollection<JournalEntry> GetCachedJournalEntries(string strScheduleId, DateTime dtSince, int nMaxEntries)
		{
			var listEntries = new List<JournalEntry>();
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					// Entries strictly after dtSince, oldest first.
					using (var records = conn.ExecuteReader(c_strSqlGetJournalEntriesForSchedule, "ScheduleId", strScheduleId, "DateSince", dtSince))
					{
						while (records.Read())
						{
							string strUserDisplayName = records.GetValue<string>(0);
							string strCountryCode = records.GetValue<string>(1);
							string strState = records.GetValue<string>(2);
							string strCity = records.GetValue<string>(3);
							DateTime dtTimePosted = records.GetValue<DateTime>(4);
							string strMessageText = records.GetValue<string>(5);
							string strImageToken = records.GetValue<string>(6);
							float rLocationLongitude = records.GetValue<float>(7);
							float rLocationLatitude = records.GetValue<float>(8);
							int nStatus = records.GetValue<int>(9);
							listEntries.Add(new StockJournalEntry(strUserDisplayName, new StockLocation(strCountryCode, strState, strCity),
								ScheduleReaderFromCachedData(rLocationLatitude, rLocationLongitude, nStatus), dtTimePosted, strMessageText, strImageToken));
						}
					}
				}
			}

			// Keeps the newest nMaxEntries by trimming from the front; e.g. 25 rows with a limit
			// of 20 drop the oldest 5.
			if (listEntries.Count > nMaxEntries)
				listEntries.RemoveRange(0, listEntries.Count - nMaxEntries);

			return listEntries.AsReadOnly();
		}

		private ScheduleState MarkCachedReadingAsReadForUser(OurUserToken user, string strScheduleId, DateTime dtReadingStart)
		{
			using (var conn = m_db.GetConnector())
			{
				using (conn.OpenConnection())
				{
					using (conn.BeginTransaction())
					{
						// The mark is queued first so it is uploaded later; it shares the
						// transaction with the progress update.
						conn.ExecuteNonQuery(c_strSqlAddMarkedReading, "UserName", user.UserName,
							"ScheduleId", strScheduleId, "ReadingDate", dtReadingStart);
						int? nReadingId = conn.ExecuteScalar<int?>(c_strSqlGetReadingIdForScheduleStartTime,
							"ScheduleId", strScheduleId, "StartTime", dtReadingStart);
						// When the reading is not cached the exception abandons the transaction,
						// so the queued mark is discarded as well.
						if (nReadingId != null)
						{
							conn.ExecuteNonQuery(c_strSqlUpdateUserScheduleSubscriptionOnChangeOnly, "IsSubscribed", true,
								"ScheduleId", strScheduleId, "UserName", user.UserName);
							// The update raises ReadingsCompleted by one; the insert starts it at
							// 1.
							if (conn.ExecuteNonQuery(c_strSqlUpdateUserAndSchedule, "@UserName", user.UserName,
								"@ScheduleId", strScheduleId, "@LastCompletedReadingId", nReadingId) == 0)
							{
								conn.ExecuteNonQuery(c_strSqlAddUserAndSchedule, "@UserName", user.UserName, "@ScheduleId", strScheduleId,
									"@LastCompletedReadingId", nReadingId);
							}
						}
						else
						{
							throw new InvalidOperationException();
						}
						conn.CommitTransaction();
					}
				}
			}
			// The state is read back from the cache after the commit.
			return GetCachedScheduleState(user, strScheduleId);
		}

		private static VoidType AddCachedJournalEntry(string strScheduleId, string strMessageText)
		{
			// Journal entries cannot be added offline.
			throw new InvalidOperationException();
		}

		private void UpdateCachedUserSettings(OurUserToken user, UserSettings settings)
		{
			// A null settings object is ignored.
			if (settings != null)
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						if (conn.ExecuteNonQuery(c_strSqlUpdateUserSettings,
							"UserName", user.UserName, "Settings", settings.AsXmlElement().OuterXml) != 0)
						{
							Log.Info("Updating user settings cache.");
						}
						else
						{
							Log.Info("Unable to update user settings cache.");
						}
						// The settings version is stored even if the settings update matched no
						// row.
						conn.ExecuteNonQuery(c_strSqlUpdateUserSettingsVersion, "UserName", user.UserName,
							"SettingsVersion", settings.LastModified);
						// The token's settings version follows the local settings, so
						// GetUserSettings compares the server's version against this date.
						user.UserSettingsVersion = settings.LastModified;
						conn.CommitTransaction();
					}
				}
			}
		}

		private static XmlReader GetCachedActiveAdvertisement(Culture culture, string strFormat)
		{
			// No advertisement is available offline.
			return null;
		}

		private byte[] GetCachedImage(string strImageToken)
		{
			byte[] image = null;
			// Null or empty tokens skip the database.
			if (!String.IsNullOrEmpty(strImageToken))
			{
				using (var conn = m_db.GetConnector())
				{
					using (conn.BeginTransaction())
					{
						image = conn.ExecuteScalar<byte[]>(c_strSqlGetCachedImage, "ImageToken", strImageToken);
						if (image != null)
						{
							// Touching the access date keeps images in use from being removed by
							// CleanupCachedImages' 30-day rule.
							conn.ExecuteNonQuery(c_strSqlUpdateImageAccessDate,
								"ImageToken", strImageToken, "LastAccess", DateTime.UtcNow);
						}
						conn.CommitTransaction();
					}
				}
			}
			return image;
		}

		#endregion

		private T AuthenticatedExecute<T>(UserToken user, Func<OurUserToken, T> fnLiveMethod, Func<OurUserToken, T> fnCachedMethod)
		{
			var userValid = GetValidUser(user);
			if (userValid.IsConnected)
			{
				try
				{
					// Queued offline marks are uploaded first so the live result already reflects
					// them; if the upload fails, the cached method answers instead.
					SynchronizeOfflineContent(userValid);
					return LiveExecute(() => fnLiveMethod(userValid));
				}
				catch (InvalidOperationException)
				{
					// Any InvalidOperationException from the upload or the live call switches to
					// the cache.
					return fnCachedMethod(userValid);
				}
			}
			else
			{
				return fnCachedMethod(userValid);
			}
		}

		/// <summary>
		/// MessageSecurityException derives from CommunicationException, so it must be caught first
		/// to be reported as bad credentials rather than a connection problem. Other exceptions
		/// pass through unchanged.
		/// </summary>
		private static T LiveExecute<T>(Func<T> fnLiveMethod)
		{
			try
			{
				return fnLiveMethod();
			}
			catch (MessageSecurityException e)
			{
				throw new InvalidUserNameOrPasswordException(OurMessages.AccessDenied, e);
			}
			catch (CommunicationException e)
			{
				throw new InvalidOperationException(OurMessages.ServerCommunicationException, e);
			}
			catch (TimeoutException e)
			{
				throw new InvalidOperationException(OurMessages.ServerCommunicationException, e);
			}
		}

		private static OurUserToken GetValidUser(UserToken user)
		{
			if (user == null)
				throw new ArgumentNullException("user");
			// Tokens not created by this class are rejected.
			var userValid = user as OurUserToken;
			if (userValid == null)
				throw new InvalidUserTokenException();
			return userValid;
		}

		private ReadingsWcfServiceClient CreateWcfService(string strUserName, string strPassword)
		{
			// Credentials travel in the message over a secured transport, and buffers, messages
			// and arrays are each capped at 250000 bytes; a larger response fails the call.
			var client = new ReadingsWcfServiceClient(
				new BasicHttpBinding(BasicHttpSecurityMode.TransportWithMessageCredential) { MaxBufferSize = 250000, MaxReceivedMessageSize = 250000, ReaderQuotas = { MaxArrayLength = 250000 } },
				new EndpointAddress(m_strServiceUrl));
			// Empty names or passwords leave the credentials unset.
			if (!String.IsNullOrEmpty(strUserName))
				client.ClientCredentials.UserName.UserName = strUserName;
			if (!String.IsNullOrEmpty(strPassword))
				client.ClientCredentials.UserName.Password = ProtectedDataUtility.Unprotect(strPassword);
			return client;
		}

		private void CleanupCachedImages()
		{
			using (var conn = m_db.GetConnector())
			{
				using (conn.BeginTransaction())
				{
					// Example: a cleanup on the 31st removes images last accessed before the 1st
					// of the same month.
					conn.ExecuteNonQuery(c_strSqlClearImagesByDate, "LastAccess", DateTime.UtcNow.AddDays(-30));
					conn.CommitTransaction();
				}
			}
		}

		private void SynchronizeOfflineContent(OurUserToken user)
		{
			// Marked readings are the only offline content replayed to the server.
			UploadMarkedReadings(user);
		}

		private void UploadMarkedReadings(OurUserToken user)
		{
			bool bFound;
			// The lock keeps two callers from reading and uploading the same queued row at the
			// same time.
			lock (m_objUploadReadings) // Synchronize database access
			{
				// Each pass reads one queued row, uploads it and deletes it, until no row is left
				// for the user.
				do
				{
					DateTime dtReading = new DateTime();
					string strScheduleId = null;
					using (var conn = m_db.GetConnector())
					{
						using (conn.BeginTransaction())
						{
							using (var records = conn.ExecuteReader(c_strSqlGetMarkedReadings, "UserName", user.UserName))
							{
								if (records.Read())
								{
									records.GetValues(out dtReading, out strScheduleId);
									bFound = true;
								}
								else
								{
									bFound = false;
								}
							}
						}
					}

					if (bFound)
					{
						try
						{
							// The server call comes before the delete, so a failed upload leaves
							// the row for the next attempt.
							user.Client.MarkReadingAsReadForUser(strScheduleId, dtReading);
							using (var conn = m_db.GetConnector())
							{
								using (conn.BeginTransaction())
								{
									conn.ExecuteNonQuery(c_strSqlClearMarkedReading, "UserName", user.UserName,
										"ScheduleId", strScheduleId, "ReadingDate", dtReading);
									conn.CommitTransaction();
								}
							}
						}
						catch (Exception e)
						{
							// Any failure ends the loop and is wrapped as
							// InvalidOperationException, which callers treat as a failed
							// connection.
							throw new InvalidOperationException("", e);
						}
					}
				} while (bFound);
			}
		}

		#region SQL

		/// <summary>
		/// Removes images whose last access is older than the given time.
		/// </summary>
		private const string c_strSqlClearImagesByDate = @"
			delete from Images
			where LastAccess < @LastAccess";

		private const string c_strSqlAddCachedImage = @"
			insert into
			Images (ImageToken, Image, LastAccess)
			values (@ImageToken, @Image, @LastAccess)";

		private const string c_strSqlUpdateImageAccessDate = @"
			update Images
			set LastAccess = @LastAccess
			where ImageToken = @ImageToken";

		private const string c_strSqlGetCachedImage = @"
			select Image
			from Images
			where ImageToken = @ImageToken";

		/// <summary>
		/// Oldest reading of the first schedule by id comes first; limit 1 feeds the
		/// one-row-per-pass loop.
		/// </summary>
		private const string c_strSqlGetMarkedReadings = @"
			select ReadingDate, ScheduleId
			from MarkedReadings
			where UserName = @UserName
			order by ScheduleId, ReadingDate
			limit 1";

		private const string c_strSqlClearMarkedReading = @"
			delete from MarkedReadings
			where UserName = @UserName and ScheduleId = @ScheduleId and ReadingDate = @ReadingDate";

		/// <summary>
		/// Offline marks add one to the completed count instead of setting it from the server.
		/// </summary>
		private const string c_strSqlUpdateUserAndSchedule = @"
			update UsersAndSchedules
			set LastCompletedReadingId = @LastCompletedReadingId, ReadingsCompleted = ReadingsCompleted + 1
			where UserName = @UserName and ScheduleId = @ScheduleId";

		private const string c_strSqlAddUserAndSchedule = @"insert into
			UsersAndSchedules (UserName, ScheduleId, LastCompletedReadingId, ReadingsCompleted)
			values (@UserName, @ScheduleId, @LastCompletedReadingId, 1)";

		private const string c_strSqlAddMarkedReading = @"
			insert into
			MarkedReadings (UserName, ScheduleId, ReadingDate)
			values (@UserName, @ScheduleId, @ReadingDate)";

		private const string c_strSqlGetMostRecentJournalEntryTimePosted = @"
			select TimePosted from JournalEntries
			where ScheduleId = @ScheduleId
			order by TimePosted desc
			limit 1;";

		private const string c_strSqlGetJournalEntriesForSchedule = @"
			select UserDisplayName, CountryCode, State, City, TimePosted, MessageText, ImageToken, LocationLongitude, LocationLatitude, Status
			from JournalEntries
			where ScheduleId = @ScheduleId and TimePosted > @DateSince
			order by TimePosted;";

		private const string c_strSqlClearJournalEntriesForSchedule = @"
			delete from JournalEntries
			where ScheduleId = @ScheduleId and TimePosted not in
					(select TimePosted from JournalEntries where ScheduleId = @ScheduleId order by TimePosted desc limit @MaxEntries);";

		private const string c_strSqlAddJournalEntryForSchedule = @"
			insert into
			JournalEntries (ScheduleId, UserDisplayName, CountryCode, State, City, TimePosted, MessageText, ImageToken, LocationLongitude, LocationLatitude, Status)
			values(@ScheduleId, @UserDisplayName, @CountryCode, @State, @City, @TimePosted, @MessageText, @ImageToken, @LocationLongitude, @LocationLatitude, @Status);";

		/// <summary>
		/// Works only when the last completed reading is present in Readings.
		/// </summary>
		private const string c_strSqlGetUserScheduleState = @"
			select Readings.StartTime, ReadingsCompleted
			from Readings, UsersAndSchedules 
			where UsersAndSchedules.ScheduleId = @ScheduleId and UserName = @UserName and UsersAndSchedules.LastCompletedReadingId = Readings.ReadingId;";

		private const string c_strSqlUpdateUserScheduleState = @"
			update UsersAndSchedules
			set LastCompletedReadingId = @LastCompletedReadingId, ReadingsCompleted = @ReadingsCompleted
			where ScheduleId = @ScheduleId and UserName = @UserName;";

		private const string c_strSqlAddUserScheduleState = @"
			insert into
			UsersAndSchedules (ScheduleId, UserName, LastCompletedReadingId, ReadingsCompleted)
			values (@ScheduleId, @UserName, @LastCompletedReadingId, @ReadingsCompleted);";

		private const string c_strSqlGetScheduleReaders = @"
			select LocationLongitude, LocationLatitude, Status
			from SchedulesAndReaders
			where ScheduleId = @ScheduleId;";

		private const string c_strSqlAddScheduleReader = @"
			insert into
			SchedulesAndReaders (ScheduleId, LocationLongitude, LocationLatitude, Status)
			values (@ScheduleId, @LocationLongitude, @LocationLatitude, @Status);";

		private const string c_strSqlClearScheduleReader = @"
			delete from SchedulesAndReaders
			where ScheduleId = @ScheduleId;";

		private const string c_strSqlGetScheduleState = @"
			select ReadersTotalCount, ReadersBehindScheduleCount
			from Schedules
			where ScheduleId = @ScheduleId;";

		private const string c_strSqlUpdateScheduleState = @"
			update Schedules
			set ReadersTotalCount = @ReadersTotalCount, ReadersBehindScheduleCount = @ReadersBehindScheduleCount
			where ScheduleId = @ScheduleId;";

		/// <summary>
		/// Clears all cached content for all schedules.
		/// </summary>
		private const string c_strSqlClearReadingContent = "delete from ReadingContent";

		private const string c_strSqlGetReadingContent = @"
			select Content
			from ReadingContent
			where ReadingId = @ReadingId and VersionId = @VersionId;";

		private const string c_strSqlGetReadingIdContentCount = @"
			select count(*)
			from ReadingContent
			where ReadingId = @ReadingId and VersionId = @VersionId;";

		private const string c_strSqlGetReadingIdForScheduleStartTime = @"
			select ReadingId
			from Readings
			where ScheduleId = @ScheduleId and StartTime = @StartTime;";

		private const string c_strSqlAddReadingContent = @"
			insert into
			ReadingContent (ReadingId, VersionId, Content)
			values (@ReadingId, @VersionId, @Content);";

		private const string c_strSqlUpdateReadingContent = @"
			update ReadingContent
			set Content = @Content
			where ReadingId = @ReadingId and VersionId = @VersionId;";

		private const string c_strSqlGetReadingsForSchedule = @"
			select ReadingId, DisplayName, StartTime, Reference
			from Readings
			where ScheduleId = @ScheduleId;";

		private const string c_strSqlAddReadingInfo = @"
			insert into
			Readings (ScheduleId, ReadingId, DisplayName, StartTime, Reference)
			values (@ScheduleId, @ReadingId, @DisplayName, @StartTime, @Reference);";

		private const string c_strSqlClearReadingInfo = @"
			delete from Readings
			where ScheduleId = @ScheduleId;";

		/// <summary>
		/// Deletes content whose reading is no longer in any schedule.
		/// </summary>
		private const string c_strSqlClearOldReadingContent = @"
			delete from ReadingContent
			where ReadingId not in (select ReadingId from Readings);";

		private const string c_strSqlUpdateAvailableVersionsVersion = @"
			update Users
			set AvailableVersionsVersion = @AvailableVersionsVersion
			where UserName = @UserName";

		private const string c_strSqlGetAvailableVersionsVersion = @"
			select AvailableVersionsVersion
			from Users
			where UserName = @UserName";

		private const string c_strSqlGetVersionIdsForSchedule = @"
			select VersionId
			from SchedulesAndVersions
			where ScheduleId = @ScheduleId";

		private const string c_strSqlGetVersionsForSchedule = @"
			select Versions.VersionId, DisplayTitle, Name, Description, ImageToken
			from Versions, SchedulesAndVersions
			where Versions.VersionId = SchedulesAndVersions.VersionId AND SchedulesAndVersions.ScheduleId = @ScheduleId;";

		private const string c_strSqlClearVersionsForSchedule = @"
			delete from SchedulesAndVersions
			where ScheduleId = @ScheduleId;";

		private const string c_strSqlAddVersionForSchedule = @"
			insert into
			SchedulesAndVersions (ScheduleId, VersionId)
			values (@ScheduleId, @VersionId);";

		private const string c_strSqlAddVersionInfo = @"
			insert into
			Versions (VersionId, DisplayTitle, Name, Description, ImageToken)
			values (@VersionId, @DisplayTitle, @Name, @Description, @ImageToken);";

		private const string c_strSqlUpdateVersionInfo = @"
			update Versions
			set DisplayTitle = @DisplayTitle, Name = @Name, Description = @Description, ImageToken = @ImageToken
			where VersionId = @VersionId";

		private const string c_strSqlUpdateAvailableSchedulesVersion = @"
			update Users
			set AvailableSchedulesVersion = @AvailableSchedulesVersion
			where UserName = @UserName";

		private const string c_strSqlGetAvailableSchedulesVersion = @"
			select AvailableSchedulesVersion
			from Users
			where UserName = @UserName";

		private const string c_strSqlGetSchedules = @"
			select ScheduleId, DisplayName, Priority, Description, FirstReadingStartTime, LastReadingStartTime
			from Schedules;";

		private const string c_strSqlAddScheduleInfo = @"
			insert into
			Schedules (ScheduleId, DisplayName, Priority, Description, FirstReadingStartTime, LastReadingStartTime)
			values (@ScheduleId, @DisplayName, @Priority, @Description, @FirstReadingStartTime, @LastReadingStartTime);";

		private const string c_strSqlClearScheduleInfo = "delete from Schedules";

		private const string c_strSqlGetUserScheduleSubscription = @"
			select IsSubscribed
			from UserScheduleSubscriptions
			where ScheduleId = @ScheduleId and UserName = @UserName;";

		private const string c_strSqlUpdateUserScheduleSubscription = @"
			update UserScheduleSubscriptions
			set IsSubscribed = @IsSubscribed
			where ScheduleId = @ScheduleId and UserName = @UserName;";

		/// <summary>
		/// Touches only rows whose flag differs, so the row count tells whether anything changed.
		/// </summary>
		private const string c_strSqlUpdateUserScheduleSubscriptionOnChangeOnly = @"
			update UserScheduleSubscriptions
			set IsSubscribed = @IsSubscribed
			where ScheduleId = @ScheduleId and UserName = @UserName and IsSubscribed != @IsSubscribed;";

		private const string c_strSqlAddUserScheduleSubscription = @"
			insert into
			UserScheduleSubscriptions (IsSubscribed,  ScheduleId, UserName)
			values (@IsSubscribed, @ScheduleId, @UserName);";

		/// <summary>
		/// Returns the stored password and all version dates used to build an offline token.
		/// </summary>
		private const string c_strSqlGetUserCredentials = @"
			select Password, ProfileVersion, SettingsVersion, AvailableSchedulesVersion, AvailableVersionsVersion
			from Users
			where UserName = @UserName";

		private const string c_strSqlAddUserCredentials = @"
			insert into
			Users (UserName, Password)
			values (@UserName, @Password);";

		private const string c_strSqlUpdateUserCredentials = @"
			update Users
			set Password = @Password
			where UserName = @UserName;";

		private const string c_strSqlUpdateUserProfile = @"
			update Users
			set DisplayName = @DisplayName,
				CountryCode = @CountryCode,
				State = @State,
				City = @City,
				ImageToken = @ImageToken,
				ProfileVersion = @ProfileVersion
			where UserName = @UserName;";

		private const string c_strSqlGetUserProfile = @"
			select DisplayName, CountryCode, State, City, ImageToken, ProfileVersion
			from Users
			where UserName = @UserName;";

		private const string c_strSqlGetUserSettings = @"
			select Settings
			from Users
			where UserName = @UserName";

		private const string c_strSqlUpdateUserSettings = @"
			update Users
			set Settings = @Settings
			where UserName= @UserName";

		private const string c_strSqlUpdateUserSettingsVersion = @"
			update Users
			set SettingsVersion = @SettingsVersion
			where UserName = @UserName";

		private const string c_strSqlGetUserSettingsVersion = @"
			select SettingsVersion
			from Users
			where UserName = @UserName";

		/// <summary>
		/// Counts rows for this exact combination; zero means it has not been reported from this
		/// cache.
		/// </summary>
		private const string c_strSqlGetApplicationVersions = @"
			select count(*)
			from ApplicationVersions
			where ClientVersion = @ClientVersion and FrameworkVersion = @FrameworkVersion and WindowsVersion = @WindowsVersion;";

		private const string c_strSqlAddApplicationVersions = @"
			insert into
			ApplicationVersions (ClientVersion, FrameworkVersion, WindowsVersion)
			values (@ClientVersion, @FrameworkVersion, @WindowsVersion);";

		private const string c_strSqlGetInfo = "select Version from Info;";

		private const string c_strSqlAddInfo = "insert into Info (Version) values (@Version);";

		#endregion

		private static readonly NLog.Logger Log = NLog.LogManager.GetLogger("SmartClientReadingsService");

		/// <summary>
		/// Address used by every client CreateWcfService builds.
		/// </summary>
		private readonly string m_strServiceUrl;
		/// <summary>
		/// Held by UploadMarkedReadings for the whole upload loop.
		/// </summary>
		private readonly object m_objUploadReadings;
		/// <summary>
		/// Owned by this instance and released in Dispose; every cache read and write goes through
		/// it.
		/// </summary>
		private FileDatabaseProvider m_db;
	}
}
