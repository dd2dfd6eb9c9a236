/*
 * Holds the read-only data a readings service returns: schedule lists, versions, readings,
 * progress state, readers with map positions, subscriptions, journal entries and client upgrade
 * info. Most types are an abstract class of get-only properties paired with a sealed Stock
 * subclass, which keeps its constructor arguments in readonly fields; a back end can use the Stock
 * types or supply its own. Stock constructors copy any sequence they are given into a new List and
 * wrap it with AsReadOnly, so neither callers nor later edits to the source can change it.
 * ScheduleSubscription alone is a concrete class without an abstract base.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace VelneRel.Data
{
	internal abstract class AvailableSchedules
	{
		/// <summary>
		/// DateModified is whatever the creating back end passes in; nothing here derives it from
		/// the schedules.
		/// </summary>
		public abstract DateTime DateModified { get; }
		public abstract ReadOnlyCollection<ScheduleInfo> Schedules { get; }
	}

	/// <summary>
	/// Default implementation whose fields are set once in the constructor and never change
	/// afterwards.
	/// </summary>
	internal sealed class StockAvailableSchedules : AvailableSchedules
	{
		private readonly DateTime m_dtModified;
		private readonly ReadOnlyCollection<ScheduleInfo> m_collSchedules;

		public StockAvailableSchedules(DateTime dtModified, IEnumerable<ScheduleInfo> seqSchedules)
		{
			m_dtModified = dtModified;
			// Copies the sequence once at construction. A null seqSchedules throws
			// ArgumentNullException here, unlike StockScheduleInfo, which accepts null versions.
			m_collSchedules = seqSchedules.ToList().AsReadOnly();
		}

		public override DateTime DateModified { get { return m_dtModified; } }
		/// <summary>
		/// Returns the same read-only wrapper on every call; the list is not copied again.
		/// </summary>
		public override ReadOnlyCollection<ScheduleInfo> Schedules { get { return m_collSchedules; } }
	}

	/// <summary>
	/// FirstReadingStartTime and LastReadingStartTime are stored independently, and nothing here
	/// checks their order.
	/// </summary>
	internal abstract class ScheduleInfo
	{
		public abstract string Id { get; }
		public abstract string DisplayName { get; }
		/// <summary>
		/// Priority is a plain int stored as given; nothing in these types orders schedules by it.
		/// </summary>
		public abstract int Priority { get; }
		public abstract bool IsSubscribed { get; }
		public abstract DateTime FirstReadingStartTime { get; }
		public abstract DateTime LastReadingStartTime { get; }
		public abstract string Description { get; }
		public abstract ReadOnlyCollection<int> Versions { get; }

		/// <summary>
		/// Gives DisplayName as the text for any display that falls back to ToString, such as a
		/// list item with no template; a null DisplayName returns null.
		/// </summary>
		public override string ToString()
		{
			return DisplayName;
		}
	}

	internal sealed class StockScheduleInfo : ScheduleInfo
	{
		private readonly string m_strId;
		private readonly string m_strDisplayName;
		private readonly int m_nPriority;
		private readonly bool m_bIsSubscribed;
		private readonly DateTime m_dtFirstReadingStartTime;
		private readonly DateTime m_dtLastReadingStartTime;
		private readonly string m_strDescription;
		private readonly ReadOnlyCollection<int> m_collVersions;

		public StockScheduleInfo(string strId, string strDisplayName, int nPriority, bool bIsSubscribed,
			DateTime dtFirstReadingStartTime, DateTime dtLastReadingStartTime, string strDescription, IEnumerable<int> seqVersions)
		{
			m_strId = strId;
			m_strDisplayName = strDisplayName;
			m_nPriority = nPriority;
			m_bIsSubscribed = bIsSubscribed;
			m_dtFirstReadingStartTime = dtFirstReadingStartTime;
			m_dtLastReadingStartTime = dtLastReadingStartTime;
			m_strDescription = strDescription;
			// A null seqVersions becomes an empty list, so Versions is never null. For example,
			// null gives Count 0, while { 2, 5 } gives a two-item read-only copy.
			m_collVersions = (seqVersions ?? Enumerable.Empty<int>()).ToList().AsReadOnly();
		}

		public override string Id { get { return m_strId; } }
		public override string DisplayName { get { return m_strDisplayName; } }
		public override int Priority { get { return m_nPriority; } }
		public override bool IsSubscribed { get { return m_bIsSubscribed; } }
		public override DateTime FirstReadingStartTime { get { return m_dtFirstReadingStartTime; } }
		public override DateTime LastReadingStartTime { get { return m_dtLastReadingStartTime; } }
		public override string Description { get { return m_strDescription; } }
		public override ReadOnlyCollection<int> Versions { get { return m_collVersions; } }
	}

	internal abstract class AvailableVersions
	{
		public abstract DateTime DateModified { get; }
		public abstract ReadOnlyCollection<VersionInfo> Versions { get; }
	}

	internal sealed class StockAvailableVersions : AvailableVersions
	{
		private readonly DateTime m_dtModified;
		private readonly ReadOnlyCollection<VersionInfo> m_collVersions;

		public StockAvailableVersions(DateTime dtModified, IEnumerable<VersionInfo> seqVersions)
		{
			m_dtModified = dtModified;
			// Same copy rule as the schedule list: the sequence is enumerated once, and null
			// throws ArgumentNullException.
			m_collVersions = seqVersions.ToList().AsReadOnly();
		}

		public override DateTime DateModified { get { return m_dtModified; } }
		public override ReadOnlyCollection<VersionInfo> Versions { get { return m_collVersions; } }
	}

	/// <summary>
	/// ImageToken is a string, the same type of value that ReadingsService.GetImage takes when it
	/// returns image bytes.
	/// </summary>
	internal abstract class VersionInfo
	{
		public abstract int Id { get; }
		public abstract string Title { get; }
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract string ImageToken { get; }

		/// <summary>
		/// Title, not Name, is the ToString text, so it is what a list shows for a version.
		/// </summary>
		public override string ToString()
		{
			return Title;
		}
	}

	internal sealed class StockVersionInfo : VersionInfo
	{
		private readonly int m_nId;
		private readonly string m_strTitle;
		private readonly string m_strName;
		private readonly string m_strDescription;
		private readonly string m_strImageToken;

		public StockVersionInfo(int nId, string strTitle, string strName, string strDescription, string strImageToken)
		{
			m_nId = nId;
			m_strTitle = strTitle;
			m_strName = strName;
			m_strDescription = strDescription;
			m_strImageToken = strImageToken;
		}

		public override int Id { get { return m_nId; } }
		public override string Title { get { return m_strTitle; } }
		public override string Name { get { return m_strName; } }
		public override string Description { get { return m_strDescription; } }
		public override string ImageToken { get { return m_strImageToken; } }
	}

	internal abstract class ReadingInfo
	{
		public abstract string DisplayName { get; }
		public abstract DateTime StartTime { get; }
		public abstract int Id { get; }
		public abstract string ScheduleId { get; }
		public abstract string Reference { get; }

		/// <summary>
		/// Uses DisplayName, like ScheduleInfo does; Reference is not part of the text.
		/// </summary>
		public override string ToString()
		{
			return DisplayName;
		}
	}

	internal sealed class StockReadingInfo : ReadingInfo
	{
		private readonly string m_strDisplayName;
		private readonly DateTime m_dtStartTime;
		private readonly int m_nId;
		private readonly string m_strScheduleId;
		private readonly string m_strReference;

		public StockReadingInfo(string strDisplayName, DateTime dtStartTime, int nId, string strScheduleId, string strReference)
		{
			m_strDisplayName = strDisplayName;
			m_dtStartTime = dtStartTime;
			m_nId = nId;
			m_strScheduleId = strScheduleId;
			m_strReference = strReference;
		}

		public override string DisplayName { get { return m_strDisplayName; } }
		public override DateTime StartTime { get { return m_dtStartTime; } }
		public override int Id { get { return m_nId; } }
		public override string ScheduleId { get { return m_strScheduleId; } }
		public override string Reference { get { return m_strReference; } }
	}

	/// <summary>
	/// The counts are stored as passed and not checked against each other; for example, nothing
	/// here relates ReadersBehindScheduleCount to ReadersTotalCount.
	/// </summary>
	internal abstract class ScheduleState
	{
		public abstract DateTime LastCompletedReadingStart { get; }
		public abstract int ReadingsCompleted { get; }
		public abstract int ReadersTotalCount { get; }
		public abstract int ReadersBehindScheduleCount { get; }
	}

	internal sealed class StockScheduleState : ScheduleState
	{
		private readonly DateTime m_dtLastCompletedReadingStart;
		private readonly int m_nReadingsCompleted;
		private readonly int m_nReadersTotalCount;
		private readonly int m_nReadersBehindScheduleCount;

		public StockScheduleState(DateTime dtLastCompletedReadingStart, int nReadingsCompleted, int nReadersTotalCount, int nReadersBehindScheduleCount)
		{
			m_dtLastCompletedReadingStart = dtLastCompletedReadingStart;
			m_nReadingsCompleted = nReadingsCompleted;
			m_nReadersTotalCount = nReadersTotalCount;
			m_nReadersBehindScheduleCount = nReadersBehindScheduleCount;
		}

		public override DateTime LastCompletedReadingStart { get { return m_dtLastCompletedReadingStart; } }
		public override int ReadingsCompleted { get { return m_nReadingsCompleted; } }
		public override int ReadersTotalCount { get { return m_nReadersTotalCount; } }
		public override int ReadersBehindScheduleCount { get { return m_nReadersBehindScheduleCount; } }
	}

	/// <summary>
	/// Pairs the schedule's aggregate state with its per-reader list, which
	/// ScheduleReadersToGlobeLocationsConverter turns into one globe marker per reader.
	/// </summary>
	internal abstract class ScheduleReaders
	{
		public abstract ScheduleState State { get; }
		public abstract ReadOnlyCollection<ScheduleReader> Readers { get; }
	}

	internal sealed class StockScheduleReaders : ScheduleReaders
	{
		private readonly ScheduleState m_state;
		private readonly ReadOnlyCollection<ScheduleReader> m_collReaders;

		public StockScheduleReaders(ScheduleState state, IEnumerable<ScheduleReader> seqReaders)
		{
			m_state = state;
			// Enumerates seqReaders once. Null throws ArgumentNullException, and an empty sequence
			// gives an empty Readers list, which the converter turns into no markers.
			m_collReaders = seqReaders.ToList().AsReadOnly();
		}

		public override ScheduleState State { get { return m_state; } }
		public override ReadOnlyCollection<ScheduleReader> Readers { get { return m_collReaders; } }
	}

	/// <summary>
	/// GoodStanding is 0, so default(ReaderScheduleStatus) and an uninitialized status field both
	/// read as good standing and show lime green on the globe.
	/// </summary>
	internal enum ReaderScheduleStatus
	{
		GoodStanding = 0,
		NotInGoodStanding = 1,
	}

	internal abstract class ScheduleReader
	{
		/// <summary>
		/// Latitude and longitude are single-precision floats stored as given, with no range check
		/// here, and the globe converter passes them straight into its markers.
		/// </summary>
		public abstract float LocationLatitude { get; }
		public abstract float LocationLongitude { get; }
		public abstract ReaderScheduleStatus Status { get; }
	}

	internal sealed class StockScheduleReader : ScheduleReader
	{
		private readonly float m_rLatitude;
		private readonly float m_rLongitude;
		private readonly ReaderScheduleStatus m_status;

		public StockScheduleReader(float rLatitude, float rLongitude, ReaderScheduleStatus status)
		{
			m_rLatitude = rLatitude;
			m_rLongitude = rLongitude;
			m_status = status;
		}

		public override float LocationLatitude { get { return m_rLatitude; } }
		public override float LocationLongitude { get { return m_rLongitude; } }
		public override ReaderScheduleStatus Status { get { return m_status; } }
	}

	/// <summary>
	/// Pairs a schedule id with a flag; ScheduleSubscriptionsChangedEventArgs carries a read-only
	/// list of these.
	/// </summary>
	internal sealed class ScheduleSubscription
	{
		private readonly string m_strScheduleId;
		private readonly bool m_bIsSubscribed;

		public ScheduleSubscription(string strScheduleId, bool bIsSubscribed)
		{
			m_strScheduleId = strScheduleId;
			m_bIsSubscribed = bIsSubscribed;
		}

		public string ScheduleId { get { return m_strScheduleId; } }
		public bool IsSubscribed { get { return m_bIsSubscribed; } }
	}

	internal abstract class JournalEntry
	{
		public abstract string UserDisplayName { get; }
		public abstract Location UserDisplayLocation { get; }
		/// <summary>
		/// The poster's ScheduleReader travels with the entry, so the poster's position and
		/// standing are available next to the message.
		/// </summary>
		public abstract ScheduleReader UserScheduleReader { get; }
		public abstract DateTime TimePosted { get; }
		public abstract string MessageText { get; }
		public abstract string UserImageToken { get; }
	}

	internal sealed class StockJournalEntry : JournalEntry
	{
		private readonly string m_strUserDisplayName;
		private readonly Location m_location;
		private readonly ScheduleReader m_reader;
		private readonly DateTime m_dtTimePosted;
		private readonly string m_strMessageText;
		private readonly string m_strUserImageToken;

		/// <summary>
		/// Stores references as given; the Location and ScheduleReader objects are shared with the
		/// caller rather than copied.
		/// </summary>
		public StockJournalEntry(string strUserDisplayName, Location location, ScheduleReader reader, DateTime dtTimePosted,
			string strMessageText, string strUserImageToken)
		{
			m_strUserDisplayName = strUserDisplayName;
			m_location = location;
			m_reader = reader;
			m_dtTimePosted = dtTimePosted;
			m_strMessageText = strMessageText;
			m_strUserImageToken = strUserImageToken;
		}

		public override string UserDisplayName { get { return m_strUserDisplayName; } }
		public override Location UserDisplayLocation { get { return m_location; } }
		public override ScheduleReader UserScheduleReader { get { return m_reader; } }
		public override DateTime TimePosted { get { return m_dtTimePosted; } }
		public override string MessageText { get { return m_strMessageText; } }
		public override string UserImageToken { get { return m_strUserImageToken; } }
	}

	internal abstract class ClientUpgradeInfo
	{
		/// <summary>
		/// LatestVersion is a System.Version, so a caller can compare it with its own version using
		/// the Version comparison operators.
		/// </summary>
		public abstract Version LatestVersion { get; }
		public abstract Uri DownloadUri { get; }
		public abstract Uri ReleaseNotesUri { get; }
	}

	internal sealed class StockClientUpgradeInfo : ClientUpgradeInfo
	{
		private readonly Version m_verLatest;
		private readonly Uri m_uriDownload;
		private readonly Uri m_uriReleaseNotes;

		/// <summary>
		/// Stores the arguments as given; null URIs are accepted without a check.
		/// </summary>
		public StockClientUpgradeInfo(Version verLatest, Uri uriDownload, Uri uriReleaseNotes)
		{
			m_verLatest = verLatest;
			m_uriDownload = uriDownload;
			m_uriReleaseNotes = uriReleaseNotes;
		}

		public override Version LatestVersion { get { return m_verLatest; } }
		public override Uri DownloadUri { get { return m_uriDownload; } }
		public override Uri ReleaseNotesUri { get { return m_uriReleaseNotes; } }
	}
}
