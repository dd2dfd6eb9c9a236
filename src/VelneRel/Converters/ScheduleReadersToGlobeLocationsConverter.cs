/*
 * Maps a ScheduleReaders value to a fresh collection of globe markers for a one-way WPF binding,
 * one marker per reader, placed at the reader's latitude and longitude and coloured by the
 * reader's standing.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Sytato.Utility.Windows.AnimatedGlobe;
using VelneRel.Data;

namespace VelneRel.Converters
{
    public sealed class ScheduleReadersToGlobeLocationsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Always a new collection: the globe redraws on a new collection but ignores Reset.
            var collLocations = new ObservableCollection<GlobeLocation>();
            // A null value or any other type yields an empty collection rather than null, so the
            // binding target always gets a collection to draw.
            ScheduleReaders readers = value as ScheduleReaders;
            if (readers != null && readers.Readers != null)
            {
                foreach (ScheduleReader reader in readers.Readers)
                {
                    // Only GoodStanding is lime green; NotInGoodStanding, or any other enum value,
                    // falls to orange red.
                    Color color = reader.Status == ReaderScheduleStatus.GoodStanding ? Colors.LimeGreen : Colors.OrangeRed;
                    collLocations.Add(new GlobeLocation(string.Empty, color, reader.LocationLatitude, reader.LocationLongitude));
                }
            }
            return collLocations;
        }

        /// <summary>
        /// Returns null for any input; globe markers are not mapped back to readers.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
