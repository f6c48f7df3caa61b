/*
 * Maps both ways between a PermissionTypes flag set and a checkbox-style bool, where
 * ConverterParameter names the flag or flags being tested.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BusinessPA.BusObjects;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(PermissionTypes), typeof(Boolean))]
    public class PermissionToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.GetType() != typeof(PermissionTypes))
                return false;

            PermissionTypes serverPermissions = (PermissionTypes)value;
            PermissionTypes checkPermission = (PermissionTypes)parameter;

            bool returnValue = false;
            // The result is true only when every bit of the parameter is set. For example, server
            // Administration | FeedbackEdit tested against FeedbackEdit masks to FeedbackEdit, so
            // the result is true.
            if ((serverPermissions & checkPermission) == (checkPermission))
                return true;
            return returnValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.GetType() != typeof(Boolean))
                return false;
            bool check = (bool)value;
            var incomingPermission = (PermissionTypes)parameter;

            // A checked box returns the parameter flag; an unchecked box returns its bitwise
            // complement, which is every bit except those of the parameter.
            if (check)
                return incomingPermission;
            return ~incomingPermission;

        }

    }
}
