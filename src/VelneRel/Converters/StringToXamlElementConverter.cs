/*
 * Turns a non-empty XAML string into the object tree it describes, and returns null for null,
 * empty or non-string values; ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml;

namespace VelneRel.Converters
{
    public sealed class StringToXamlElementConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strXamlContent = value as string;
            if (!string.IsNullOrEmpty(strXamlContent))
            {
                using (TextReader reader = new StringReader(strXamlContent))
                using (XmlReader xmlReader = XmlReader.Create(reader))
                {
                    // Malformed XAML makes Load throw, and the exception goes to the caller of
                    // Convert.
                    return XamlReader.Load(xmlReader);
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
