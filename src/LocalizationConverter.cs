using System;
using System.Globalization;
using System.Windows.Data;

namespace Wonderboom_FW_update
{
    /// <summary>
    /// Gives the text whose key is the bound value followed by the ConverterParameter, so a binding
    /// to the Localizer with parameter ScanButton shows the ScanButton text, and a binding to the
    /// update step with parameter Button shows that step's button label.
    /// </summary>
    public class LocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Localization.Localization.Get($"{value}{parameter}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
