// A stand-in for the Readings WCF service: the data it serves, loaded from readings-data.json. What users send
// (journal entries, readings marked read, settings) is kept here in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReadingsStandIn
{
	/// <summary>
	/// All data of the stand-in. Lock it while changing it from a test; whoever changes a user's profile, the
	/// schedules or the versions also sets the matching ...Modified time (LatestClient.AssemblyVersion is reported as is).
	/// </summary>
	public sealed class ReadingsData
	{
		public List<UserData> Users;
		public List<VersionData> Versions;
		public List<ScheduleData> Schedules;
		public DateTime SchedulesModified;
		public DateTime VersionsModified;
		public ClientData LatestClient;
		public Dictionary<string, byte[]> Images;
		public string Advertisement;
		public List<JournalData> Journal;

		public static ReadingsData Load(string strPath)
		{
			var data = JsonSerializer.Deserialize<ReadingsData>(File.ReadAllText(strPath), new JsonSerializerOptions { IncludeFields = true });
			var dtNow = DateTime.UtcNow;
			foreach (var user in data.Users)
			{
				foreach (var pair in user.ReadDaysAgo ?? new Dictionary<string, int[]>())
				{
					var nToday = data.Schedules.First(s => s.Id == pair.Key).Day(dtNow);
					user.Read[pair.Key] = new SortedSet<int>(pair.Value.Select(n => nToday - n));
				}
			}
			foreach (var entry in data.Journal)
				entry.Posted = dtNow.AddHours(-entry.HoursAgo);
			return data;
		}

		public UserData FindUser(string strUserName, string strPassword)
		{
			return Users.FirstOrDefault(u => String.Equals(u.UserName, strUserName, StringComparison.OrdinalIgnoreCase) && u.Password == (strPassword ?? ""));
		}
	}

	public sealed class UserData
	{
		public string UserName, Password, DisplayName, City, State, CountryCode, ImageToken;
		public float Lat, Lon;
		public DateTime ProfileModified;
		public string Settings; // outer XML of the settings element, or null
		public DateTime SettingsModified;
		public Dictionary<string, int[]> ReadDaysAgo; // data file only: readings read, as days before the start
		[JsonIgnore] public readonly Dictionary<string, SortedSet<int>> Read = new Dictionary<string, SortedSet<int>>(); // schedule id -> reading days
	}

	public sealed class VersionData
	{
		public int Id;
		public string Title, Name, Description, ImageToken;
	}

	/// <summary>A daily plan: reading d (0 to Days-1) starts at Anchor + d days and is passage d modulo the passage count.</summary>
	public sealed class ScheduleData
	{
		public string Id, DisplayName, Description;
		public int Priority, Days;
		public int[] Versions;
		public DateTime Anchor;
		public List<PassageData> Passages;

		public int Day(DateTime dt)
		{
			return (int) Math.Floor((dt - Anchor).TotalDays);
		}

		public DateTime Start(int nDay)
		{
			return Anchor.AddDays(nDay);
		}

		public PassageData Passage(int nDay)
		{
			return Passages[nDay % Passages.Count];
		}
	}

	public sealed class PassageData
	{
		public string DisplayName, Reference;
		public Dictionary<string, string> Texts; // version name -> text
	}

	public sealed class ClientData
	{
		public Version AssemblyVersion;
		public string InstallerName;
		public byte[] Installer;
		public string ReleaseNotes; // HTML
	}

	public sealed class JournalData
	{
		public string ScheduleId, UserName, Text;
		public double HoursAgo; // data file only
		public DateTime Posted;
	}
}
