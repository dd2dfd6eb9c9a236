// A stand-in for the Readings WCF service: its operations, done for one signed-in user against ReadingsData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using VelneRel.ReadingsWcfServiceReference;

namespace ReadingsStandIn
{
	internal sealed class ReadingsWcfService : IReadingsWcfService
	{
		public ReadingsWcfService(ReadingsData data, UserData user, string strBaseUrl)
		{
			m_data = data;
			m_user = user;
			m_strBaseUrl = strBaseUrl;
		}

		public ReadingsMetadataResponse GetReadingsMetadata(string strCultureName)
		{
			return new ReadingsMetadataResponse { UserProfileVersion = m_user.ProfileModified, UserSettingsVersion = m_user.SettingsModified,
				AvailableSchedulesVersion = m_data.SchedulesModified, AvailableVersionsVersion = m_data.VersionsModified,
				LatestClientVersion = m_data.LatestClient.AssemblyVersion };
		}

		public UserProfileResponse GetUserProfile()
		{
			return new UserProfileResponse { DisplayName = m_user.DisplayName, DisplayLocation = Location(m_user), ImageToken = m_user.ImageToken, LastModified = m_user.ProfileModified };
		}

		public UserSettingsResponse GetUserSettings()
		{
			return new UserSettingsResponse { Value = ReadElement(m_user.Settings), LastModified = m_user.SettingsModified };
		}

		public void UpdateUserSettings(XmlElement elemSettings)
		{
			m_user.Settings = elemSettings?.OuterXml;
			m_user.SettingsModified = DateTime.UtcNow;
		}

		public AvailableSchedulesResponse GetAvailableSchedules(string strCultureName)
		{
			return new AvailableSchedulesResponse { DateModified = m_data.SchedulesModified, Schedules = m_data.Schedules.Select(s => new ScheduleInfoResponse {
				Id = s.Id, DisplayName = s.DisplayName, Priority = s.Priority, Description = s.Description, IsSubscribed = m_user.Read.ContainsKey(s.Id),
				FirstReadingStartTime = s.Start(0), LastReadingStartTime = s.Start(s.Days - 1), Versions = s.Versions }).ToArray() };
		}

		public AvailableVersionsResponse GetAvailableVersions(string strCultureName)
		{
			return new AvailableVersionsResponse { DateModified = m_data.VersionsModified, Versions = m_data.Versions.Select(v => new VersionInfoResponse {
				Id = v.Id, Title = v.Title, Name = v.Name, Description = v.Description, ImageToken = v.ImageToken }).ToArray() };
		}

		public ReadingInfoResponse[] GetActiveReadings(string strCultureName, string strScheduleId)
		{
			// the readings the client shows: from 3 days before to 7 days after now (StartTimeToBooleanConverter)
			var schedule = Schedule(strScheduleId);
			var dtNow = DateTime.UtcNow;
			int nToday = schedule.Day(dtNow);
			return Enumerable.Range(nToday - 3, 11).Where(d => d >= 0 && d < schedule.Days && schedule.Start(d) >= dtNow.AddDays(-3) && schedule.Start(d) <= dtNow.AddDays(7))
				.Select(d => Reading(schedule, d)).ToArray();
		}

		public ReadingInfoResponse[] GetNextSubscribedReadings(string strCultureName)
		{
			return m_data.Schedules.Where(s => m_user.Read.ContainsKey(s.Id)).Select(s => (Schedule: s, Day: s.Day(DateTime.UtcNow)))
				.Where(x => x.Day >= 0 && x.Day < x.Schedule.Days && !m_user.Read[x.Schedule.Id].Contains(x.Day)).Select(x => Reading(x.Schedule, x.Day)).ToArray();
		}

		public XmlElement GetReadingContent(string strScheduleId, int nVersionId, DateTime dtReadingStart, string strFormat)
		{
			if (strFormat != "xaml-flow-doc")
				throw new ArgumentException("Unknown format " + strFormat);
			var schedule = Schedule(strScheduleId);
			var version = m_data.Versions.FirstOrDefault(v => v.Id == nVersionId && schedule.Versions.Contains(v.Id)) ?? throw new ArgumentException("Unknown version " + nVersionId);
			var passage = schedule.Passage(ReadingDay(schedule, dtReadingStart));
			if (!passage.Texts.TryGetValue(version.Name, out var strText))
				return null;
			var doc = new XmlDocument();
			var elemDoc = doc.CreateElement("FlowDocument", c_strXamlNamespace);
			var elemTitle = doc.CreateElement("Paragraph", c_strXamlNamespace);
			elemTitle.SetAttribute("FontWeight", "Bold");
			elemTitle.InnerText = passage.DisplayName + " (" + version.Name + ")";
			var elemText = doc.CreateElement("Paragraph", c_strXamlNamespace);
			elemText.InnerText = strText;
			elemDoc.AppendChild(elemTitle);
			elemDoc.AppendChild(elemText);
			return doc.AppendChild(elemDoc) as XmlElement;
		}

		public ScheduleReadersResponse GetScheduleReaders(string strScheduleId)
		{
			var schedule = Schedule(strScheduleId);
			return new ScheduleReadersResponse { Readers = Readers(schedule).ToArray(), State = State(schedule) };
		}

		public ScheduleStateResponse GetScheduleState(string strScheduleId)
		{
			return State(Schedule(strScheduleId));
		}

		public ScheduleStateResponse MarkReadingAsReadForUser(string strScheduleId, DateTime dtReadingStart)
		{
			var schedule = Schedule(strScheduleId);
			int nDay = ReadingDay(schedule, dtReadingStart);
			if (!m_user.Read.TryGetValue(schedule.Id, out var setRead))
				m_user.Read[schedule.Id] = setRead = new SortedSet<int>(); // reading subscribes
			setRead.Add(nDay);
			return State(schedule);
		}

		public byte[] GetImage(string strImageToken)
		{
			return strImageToken != null && m_data.Images.TryGetValue(strImageToken, out var abyImage) ? abyImage : null;
		}

		public JournalEntryResponse[] GetJournalEntries(string strScheduleId, DateTime dtSince, int nMaxEntries)
		{
			var schedule = Schedule(strScheduleId);
			dtSince = Utc(dtSince);
			return m_data.Journal.Where(e => e.ScheduleId == schedule.Id && e.Posted > dtSince).OrderByDescending(e => e.Posted).Take(nMaxEntries).Reverse()
				.Select(e => (Entry: e, User: m_data.Users.First(u => u.UserName == e.UserName))).Select(x => new JournalEntryResponse {
					UserDisplayName = x.User.DisplayName, UserDisplayLocation = Location(x.User), UserImageToken = x.User.ImageToken,
					UserScheduleReader = Reader(x.User, schedule), TimePosted = x.Entry.Posted, MessageText = x.Entry.Text }).ToArray();
		}

		public void AddJournalEntry(string strScheduleId, string strMessageText)
		{
			m_data.Journal.Add(new JournalData { ScheduleId = Schedule(strScheduleId).Id, UserName = m_user.UserName, Text = strMessageText, Posted = DateTime.UtcNow });
		}

		public XmlElement GetActiveAdvertisement(string strCultureName, string strFormat)
		{
			return ReadElement(m_data.Advertisement);
		}

		public ClientVersionResponse GetLatestClientVersion()
		{
			var client = m_data.LatestClient;
			return new ClientVersionResponse { AssemblyVersion = client.AssemblyVersion, DownloadUrl = new Uri(m_strBaseUrl + "/client/" + client.InstallerName),
				ReleaseNotesUrl = new Uri(m_strBaseUrl + "/client/release-notes.html") };
		}

		public void SetClientInfo(ClientInfoRequest info)
		{
		}

		private ScheduleData Schedule(string strScheduleId)
		{
			return m_data.Schedules.FirstOrDefault(s => s.Id == strScheduleId) ?? throw new ArgumentException("Unknown schedule " + strScheduleId);
		}

		private static int ReadingDay(ScheduleData schedule, DateTime dtReadingStart)
		{
			int nDay = schedule.Day(Utc(dtReadingStart));
			if (nDay < 0 || nDay >= schedule.Days)
				throw new ArgumentException("No reading at " + dtReadingStart.ToString("o"));
			return nDay;
		}

		private ReadingInfoResponse Reading(ScheduleData schedule, int nDay)
		{
			var passage = schedule.Passage(nDay);
			// reading ids are unique across schedules: the client caches content by reading id and version id
			return new ReadingInfoResponse { ScheduleId = schedule.Id, ReadingId = (m_data.Schedules.IndexOf(schedule) + 1) * 100000 + nDay,
				StartTime = schedule.Start(nDay), DisplayName = passage.DisplayName, Reference = passage.Reference };
		}

		private ScheduleStateResponse State(ScheduleData schedule)
		{
			var listReaders = Readers(schedule);
			m_user.Read.TryGetValue(schedule.Id, out var setRead);
			return new ScheduleStateResponse { LastCompletedReadingStart = setRead != null && setRead.Count != 0 ? schedule.Start(setRead.Max) : new DateTime(0, DateTimeKind.Utc),
				ReadingsCompleted = setRead?.Count ?? 0, ReadersTotalCount = listReaders.Count, ReadersBehindScheduleCount = listReaders.Count(r => r.S != 0) };
		}

		private List<Rdr> Readers(ScheduleData schedule)
		{
			return m_data.Users.Where(u => u.Read.TryGetValue(schedule.Id, out var set) && set.Count != 0).Select(u => Reader(u, schedule)).ToList();
		}

		private static Rdr Reader(UserData user, ScheduleData schedule)
		{
			// in good standing (0) when read up to yesterday or later, else behind (1)
			bool bGood = user.Read.TryGetValue(schedule.Id, out var setRead) && setRead.Count != 0 && setRead.Max >= schedule.Day(DateTime.UtcNow) - 1;
			return new Rdr { Lat = user.Lat, Lon = user.Lon, S = bGood ? 0 : 1 };
		}

		private static LocationResponse Location(UserData user)
		{
			return new LocationResponse { City = user.City, State = user.State, CountryCode = user.CountryCode };
		}

		private static XmlElement ReadElement(string strXml)
		{
			if (String.IsNullOrEmpty(strXml))
				return null;
			var doc = new XmlDocument();
			doc.LoadXml(strXml);
			return doc.DocumentElement;
		}

		private static DateTime Utc(DateTime dt)
		{
			return dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
		}

		private const string c_strXamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

		private readonly ReadingsData m_data;
		private readonly UserData m_user;
		private readonly string m_strBaseUrl;
	}
}
