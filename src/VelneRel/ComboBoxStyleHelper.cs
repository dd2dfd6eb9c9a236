/*
 * Registers a SelectionItemTemplate attached property that holds a DataTemplate, with a null
 * default, which XAML can set on any DependencyObject through the static get and set accessors.
 */
using System.Windows;

namespace VelneRel
{
    internal static class ComboBoxStyleHelper
    {
        public static readonly DependencyProperty SelectionItemTemplateProperty =
            DependencyProperty.RegisterAttached("SelectionItemTemplate", typeof(DataTemplate), typeof(ComboBoxStyleHelper),
                new PropertyMetadata(null));

        public static DataTemplate GetSelectionItemTemplate(DependencyObject dependencyObject)
        {
            return (DataTemplate)dependencyObject.GetValue(SelectionItemTemplateProperty);
        }

        public static void SetSelectionItemTemplate(DependencyObject dependencyObject, DataTemplate value)
        {
            dependencyObject.SetValue(SelectionItemTemplateProperty, value);
        }
    }
}
