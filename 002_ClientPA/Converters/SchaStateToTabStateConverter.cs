/*
 * Enables a tab only while the SCHA editor, passed as the first multi-binding value, is editing a
 * saved record that has no pending changes and no validation errors.
 */
using System;
using System.Windows.Data;
using System.Windows;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;

namespace ClientPA.Converters
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class SchaStateToTabStateConverter : IMultiValueConverter
    {


        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null array returns an empty string rather than a bool. A first value that is not
            // an SCHAEditorVM returns false.
            if (value == null)
                return string.Empty;

            var editorVM = value[0] as SCHAEditorVM;

            if (editorVM == null)
                return false;


            bool inEdition = editorVM.InEdition;
            bool isNew = editorVM.Model.IsNew;
            bool isDirty = editorVM.Model.IsDirty;
            bool isValid = editorVM.Model.AllErrors.Length == 0;


            // All four conditions must hold. For example, making a change while editing an
            // existing record sets isDirty, and the tab is then disabled.
            if (inEdition && (!isNew) && (!isDirty) && (isValid))
                return true;
            else
                return false;

        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }

}
