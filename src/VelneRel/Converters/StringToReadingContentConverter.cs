/*
 * Parses a XAML string into a FlowDocument and appends a paragraph holding a done-reading button.
 * Clicking the button disables it and tells the app model that the active reading is finished.
 * Null or empty input yields null, and ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

namespace VelneRel.Converters
{
    public sealed class StringToReadingContentConverter : IValueConverter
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
                    // The cast throws InvalidCastException when the XAML root is not a
                    // FlowDocument.
                    FlowDocument document = (FlowDocument)XamlReader.Load(xmlReader);
                    var button = new Button();
                    // The label depends on whether the user is a guest and is read once, when the
                    // conversion runs.
                    button.Content = OurApp.Current.Model.IsGuestUser ? OurResources.DoneReadingNotLoggedIn : OurResources.DoneReading;
                    // A resource reference, so the style is looked up from resources in scope and
                    // follows later changes to them.
                    button.SetResourceReference(Button.StyleProperty, "DoneReadingStyle");
                    button.Click += (c, e) =>
                        {
                            // Disabled first so that repeated clicks cannot call
                            // DoneReadingActiveReading again.
                            button.IsEnabled = false;
                            OurApp.Current.Model.DoneReadingActiveReading();
                        };

                    var paragraph = new Paragraph();
                    paragraph.Inlines.Add(button);

                    document.Blocks.Add(paragraph);
                    return document;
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
