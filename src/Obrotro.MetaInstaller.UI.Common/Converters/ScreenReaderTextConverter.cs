namespace Obrotro.MetaInstaller.UI.Common.Converters
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Windows.Data;

    /// <summary>
    /// The text that a screen reader reads for a label: its access-key markers (a single underscore) taken out, a
    /// doubled underscore kept as one.
    /// </summary>
    public class ScreenReaderTextConverter : IValueConverter
    {
        public static string GetCleanText(string text) =>
            text == null ? null : Regex.Replace(text, "__|_", match => match.Value.Length == 2 ? "_" : string.Empty);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => GetCleanText(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
