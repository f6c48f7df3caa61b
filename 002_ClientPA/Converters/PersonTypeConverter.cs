/*
 * Returns an input mask for a document number field based on PersonType: a 14-digit pattern for
 * Legal and an 11-digit pattern for any other value.
 */
using System;
using System.Windows.Data;
using System.Windows;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(PersonType), typeof(string))]
    public class PersonTypeToMaskConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is cast directly, so a null or non-PersonType value throws instead of
            // falling back to a mask.
            if ((PersonType)value == PersonType.Legal)
                return "00.000.000/0000-00";
            else
                return "000.000.000-00";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
