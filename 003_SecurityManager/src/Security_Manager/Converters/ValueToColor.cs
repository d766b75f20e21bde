using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Security_Manager.Converters
{
    [ValueConversion(typeof(string), typeof(Brush))]
    public class ValueToColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString() == "Yes")
            {
                return Brushes.Green;
            }
            else
            {
                return Brushes.Red;
            }
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
