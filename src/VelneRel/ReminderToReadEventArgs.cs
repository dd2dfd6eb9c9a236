/*
 * Event data that carries a read-only list of readings. The constructor keeps the given collection
 * reference itself, with no copy and no null check.
 */
namespace VelneRel
{
    using System;
    using System.Collections.ObjectModel;
    using VelneRel.Data;

    internal sealed class ReminderToReadEventArgs : EventArgs
    {
        private readonly ReadOnlyCollection<ReadingInfo> m_readings;

        public ReminderToReadEventArgs(ReadOnlyCollection<ReadingInfo> readings)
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
