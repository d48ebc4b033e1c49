/*
 * Declares an attached string property, Watermark, that XAML or code can set on any element and
 * read back; nothing here displays it.
 */
using System.Windows;

namespace NetWorks.Helpers
{
    /// <summary>
    /// Attached properties for TextBox watermarks
    /// </summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached(
                "Watermark",
                typeof(string),
                typeof(TextBoxHelper),
                new PropertyMetadata(null));

        public static void SetWatermark(DependencyObject element, string value) =>
            element.SetValue(WatermarkProperty, value);

        /// <summary>
        /// The cast returns the default null when the property was never set.
        /// </summary>
        public static string GetWatermark(DependencyObject element) =>
            (string)element.GetValue(WatermarkProperty);
    }
}
