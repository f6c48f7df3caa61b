/*
 * Maps a FeedbackScope value to its Portuguese display label for one-way WPF bindings. A value of
 * any other type yields null, and an unlisted enum value yields an empty string.
 */
using System;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(FeedbackScope), typeof(string))]
    public class FeedbackScopeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type check is exact, so a value of another enum, or a boxed int with the same
            // number, is rejected rather than cast.
            if (value.GetType() != typeof(FeedbackScope))
                return null;

            switch ((FeedbackScope)value)
            {
                case FeedbackScope.Evaluated:
                    return "Avaliado";                    
                case FeedbackScope.EvaluationGroup:
                    return "Grupo de avaliação";
                case FeedbackScope.Organization:
                    return "Organização";
                default:
                    return @"";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
