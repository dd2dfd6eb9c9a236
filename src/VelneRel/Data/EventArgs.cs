/*
 * Event argument types for the change events that ReadingsService declares; each one wraps a
 * single new value, set in its constructor and exposed through a property with a private setter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace VelneRel.Data
{
	internal sealed class UserProfileChangedEventArgs : EventArgs
	{
		public UserProfileChangedEventArgs(UserProfile profile) { Profile = profile; }
		public UserProfile Profile { get; private set; }
	}

	internal sealed class UserSettingsChangedEventArgs : EventArgs
	{
		public UserSettingsChangedEventArgs(UserSettings settings) { Settings = settings; }
		public UserSettings Settings { get; private set; }
	}

	internal sealed class ClientUpgradeInfoChangedEventArgs : EventArgs
	{
		public ClientUpgradeInfoChangedEventArgs(ClientUpgradeInfo info) { Info = info; }
		public ClientUpgradeInfo Info { get; private set; }
	}

	internal sealed class AvailableSchedulesChangedEventArgs : EventArgs
	{
		public AvailableSchedulesChangedEventArgs(AvailableSchedules schedules) { Schedules = schedules; }
		public AvailableSchedules Schedules { get; private set; }
	}

	internal sealed class ScheduleSubscriptionsChangedEventArgs : EventArgs
	{
		public ScheduleSubscriptionsChangedEventArgs(IEnumerable<ScheduleSubscription> seqSubscriptions)
		{
			// Enumerates the sequence once into a new list, so later changes to the source are not
			// seen by handlers; a null sequence throws ArgumentNullException from ToList.
			Subscriptions = seqSubscriptions.ToList().AsReadOnly();
		}

		public ReadOnlyCollection<ScheduleSubscription> Subscriptions { get; private set; }
	}
}
