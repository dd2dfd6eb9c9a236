/*
 * Defines the abstract contract for a readings back end and the user token it hands out. A caller
 * signs in through GetUserToken, then passes that token to every other method. Most of those
 * methods also take a Culture or a schedule id and return abstract data types such as
 * AvailableSchedules or ScheduleState. The six events let a caller react to new profile, settings,
 * upgrade, schedule, version and subscription data. The service and the token both follow the
 * dispose pattern, and subclasses do their cleanup in Dispose(bool).
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using Sytato.Globalization;

namespace VelneRel.Data
{
	/// <summary>
	/// A source of reading schedules, their readings and the user's progress and journal.
	/// </summary>
	internal abstract class ReadingsService : IDisposable
	{
		public abstract UserToken GetUserToken(string strUserName, string strPassword);
		public abstract void Refresh(UserToken user, Culture culture);
		public abstract UserProfile GetUserProfile(UserToken user);
		public abstract AvailableSchedules GetAvailableSchedules(UserToken user, Culture culture);
		public abstract AvailableVersions GetAvailableVersions(UserToken user, Culture culture, string strScheduleId);
		public abstract ReadOnlyCollection<ReadingInfo> GetActiveReadings(UserToken user, Culture culture, string strScheduleId);
		public abstract ReadOnlyCollection<ReadingInfo> GetNextSubscribedReadings(UserToken user, Culture culture);
		/// <summary>
		/// Chooses the reading by schedule id, version id and start time, and returns its content
		/// as XML in the requested format.
		/// </summary>
		public abstract XmlReader GetReadingContent(UserToken user, string strScheduleId, int nVersionId, DateTime dtReadingStart, string strFormat);
		public abstract ScheduleState GetScheduleState(UserToken user, string strScheduleId);
		public abstract ScheduleReaders GetScheduleReaders(UserToken user, string strScheduleId);
		public abstract UserSettings GetUserSettings(UserToken user);
		public abstract ScheduleState MarkReadingAsReadForUser(UserToken user, string strScheduleId, DateTime dtReadingStart);
		public abstract ReadOnlyCollection<JournalEntry> GetJournalEntries(UserToken user, string strScheduleId, DateTime dtSince, int nMaxEntries);
		public abstract void AddJournalEntry(UserToken user, string strScheduleId, string strMessageText);
		public abstract void UpdateUserSettings(UserToken user, UserSettings settings);
		public abstract XmlReader GetActiveAdvertisement(UserToken user, Culture culture, string strFormat);
		public abstract byte[] GetImage(UserToken user, string strImageToken);
		public abstract ClientUpgradeInfo GetClientUpgradeInfo(UserToken user);

		public abstract event EventHandler<UserProfileChangedEventArgs> UserProfileChanged;
		public abstract event EventHandler<UserSettingsChangedEventArgs> UserSettingsChanged;
		public abstract event EventHandler<ClientUpgradeInfoChangedEventArgs> ClientUpgradeInfoChanged;
		/// <summary>
		/// Carries plain EventArgs with no data, so a handler has to call GetAvailableVersions to
		/// get the new list.
		/// </summary>
		public abstract event EventHandler AvailableVersionsChanged;
		public abstract event EventHandler<AvailableSchedulesChangedEventArgs> AvailableSchedulesChanged;
		public abstract event EventHandler<ScheduleSubscriptionsChangedEventArgs> ScheduleSubscriptionsChanged;

		public void Dispose()
		{
			// Runs the subclass cleanup with bDisposing set to true, then SuppressFinalize skips
			// any finalizer a subclass declares.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Does nothing in the base; subclasses override it to release their own resources.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
		}
	}

	/// <summary>
	/// Represents a signed-in user's credentials for further calls to a <see cref="ReadingsService"/>.
	/// </summary>
	internal abstract class UserToken : IDisposable
	{
		public abstract string UserName { get; }
		public abstract bool IsGuest { get; }

		public void Dispose()
		{
			// Same order as ReadingsService.Dispose: cleanup with bDisposing true first, then
			// finalization is suppressed.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool bDisposing)
		{
		}
	}

	internal class InvalidUserNameOrPasswordException : Exception
	{
		public InvalidUserNameOrPasswordException() { }
		public InvalidUserNameOrPasswordException(string strMessage) : base(strMessage) { }
		public InvalidUserNameOrPasswordException(string strMessage, Exception inner) : base(strMessage, inner) { }
	}

	/// <summary>
	/// Declares no constructors, so only the implicit parameterless one exists and the exception
	/// carries the default message.
	/// </summary>
	internal class InvalidUserTokenException : Exception
	{
	}
}
