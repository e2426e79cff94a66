using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EspressivoMaster.View
{
    /// <summary>
    /// Visible when the bound enum value's name equals the ConverterParameter, else Collapsed:
    /// switches the main window's panels and the wizards' pages.
    /// </summary>
    public class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString() == (string)parameter ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
