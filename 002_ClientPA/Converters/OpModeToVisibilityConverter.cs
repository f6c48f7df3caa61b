/*
 * Shows an element only when the bound ChooseOpMode equals the ChooseOpMode given as
 * ConverterParameter, for Delete and Select; every other case collapses it. The parameter must be
 * a boxed ChooseOpMode, since it is cast directly.
 */
using System;
using System.Linq;
using System.Windows.Data;
using ClientPA.ViewModels;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(ChooseOpMode), typeof(System.Windows.Visibility))]
    public class OpModeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.GetType() != typeof(ClientPA.ViewModels.ChooseOpMode))
                return System.Windows.Visibility.Collapsed;

            ChooseOpMode op = (ChooseOpMode)value;

            System.Windows.Visibility retVis = System.Windows.Visibility.Collapsed;
            // Both cases reduce to value == parameter. A mode other than Delete or Select falls
            // through and keeps Collapsed. Example: value Select with parameter Delete gives
            // Collapsed, while value Select with parameter Select gives Visible.
            switch (op)
            {
                case ChooseOpMode.Delete:
                    if (( (ChooseOpMode) parameter) == ChooseOpMode.Delete) 
                        retVis = System.Windows.Visibility.Visible;
                    else
                        retVis = System.Windows.Visibility.Collapsed;                        
                    break;
                case ChooseOpMode.Select:
                      if (( (ChooseOpMode) parameter) == ChooseOpMode.Select) 
                        retVis = System.Windows.Visibility.Visible;
                    else
                        retVis = System.Windows.Visibility.Collapsed;                        
                    break;
            }
            return retVis;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
