/*
 * Turns a DateTime into true when it falls from 3 days before to 7 days after the current UTC
 * time, inclusive; ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelneRel.Converters
{
    internal class StartTimeToBooleanConverter : IValueConverter
    {
        private const double c_fDaysBeforeToday = -3;
        private const double c_fDaysAfterToday = 7;

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime time = (DateTime)value;
            DateTime now = DateTime.UtcNow;
            // Example: with now at noon on day 10, values from noon on day 7 through noon on day
            // 17 give true.
            return time >= now.AddDays(c_fDaysBeforeToday) && time <= now.AddDays(c_fDaysAfterToday);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
