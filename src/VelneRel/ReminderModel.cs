/*
 * Holds the due readings for the reminder window's bindings to list through Readings. The
 * constructor keeps the given collection reference as is, with no copy and no null check.
 */
namespace VelneRel
{
    using System.Collections.ObjectModel;
    using VelneRel.Data;

    /// <summary>
    /// The reminder window's DataContext: the due readings it lists.
    /// </summary>
    internal sealed class ReminderModel
    {
        private readonly ReadOnlyCollection<ReadingInfo> m_readings;

        public ReminderModel(ReadOnlyCollection<ReadingInfo> readings)
        {
            this.m_readings = readings;
        }

        public ReadOnlyCollection<ReadingInfo> Readings
        {
            get
            {
                return this.m_readings;
            }
        }
    }
}
