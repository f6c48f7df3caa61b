/*
 * Turns a SentidoDeDiscordancia value into its Portuguese description of which score is higher,
 * the evaluation or the self-evaluation, for display only.
 */
using System;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(SentidoDeDiscordancia), typeof(string))]
    public class SentidoDeDiscordanciaToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type check is exact, so other types give null, while an unlisted enum value
            // reaches the default case and gives an empty string.
            if (value.GetType() != typeof(SentidoDeDiscordancia))
                return null;

            SentidoDeDiscordancia sentido = (SentidoDeDiscordancia)value;
            switch (sentido)
            {
                case SentidoDeDiscordancia.EvalGreaterThanAutoeval:
                    return @"Avaliação maior que autoavaliação";
                case SentidoDeDiscordancia.AutoevalGreaterThanEval:
                    return @"Autoavaliação maior que avaliação";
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
