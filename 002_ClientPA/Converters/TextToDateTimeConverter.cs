/*
 * Formats a nullable DateTime for a text box and parses it back, using a ConverterParameter of the
 * form watermark|format. The watermark is shown when there is no date and maps back to null.
 */
using System;
using System.Windows.Data;

namespace ClientPA.Converters
{
    public class TextToDateTimeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
           

            string strInfo = parameter as string;
            // Text before the first pipe is the watermark, and everything after it is the format.
            // The parameter must contain a pipe, because IndexOf would return -1 and Substring
            // would then throw.
            string strWatemark = strInfo.Substring(0, strInfo.IndexOf("|"));

                        if (value == null)
                        {
                            return strWatemark;
                        }

            string pattern = strInfo.Substring(strInfo.IndexOf("|") + 1);
            // The format is wrapped as a composite format item; for example, parameter
            // "Date|dd/MM/yyyy" yields "{0:dd/MM/yyyy}".
            pattern = "{0:" + pattern + "}";
            DateTime? dateToFormat = (DateTime?)value;

            try
            {
                if (dateToFormat.HasValue)                
                    return String.Format(pattern, dateToFormat);
                 else
                    return strWatemark;
            }
            catch
            {
                // A format string that String.Format rejects falls back to the watermark.
                return strWatemark;
            }
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string dateString = value as string;
            string strInfo = parameter as string;
            string strWatermark = strInfo.Substring(0, strInfo.IndexOf("|"));
            string pattern = strInfo.Substring(strInfo.IndexOf("|") + 1);

            DateTime dateValue;

            if (dateString == strWatermark)
                return null;


            // Parsing uses the same format and the current culture, and text equal to the
            // watermark has already been mapped to null.
            if (DateTime.TryParseExact(dateString, pattern, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dateValue))
            {
                return dateValue;
            }

            // Text that matches neither the watermark nor the format returns this fixed string
            // instead of a DateTime.
            return "lixo";
        }

        #endregion
    }

}
