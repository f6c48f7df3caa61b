using System.Windows;
using System.Windows.Controls;

namespace ClientPA.Behaviours
{
    /// <summary>PasswordBehaviour.Password: binds a PasswordBox's password (not a dependency property) both ways, so
    /// the password views edit the User's password fields like the other fields.</summary>
    public static class PasswordBehaviour
    {
        /// <summary>
        /// Two-way by default so a plain binding writes typed passwords back to the source; all
        /// syncing happens in the coerce callback.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password", typeof(string),
            typeof(PasswordBehaviour), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoercePassword));

        public static string GetPassword(PasswordBox obj)
        {
            return (string)obj.GetValue(PasswordProperty);
        }

        public static void SetPassword(PasswordBox obj, string value)
        {
            obj.SetValue(PasswordProperty, value);
        }

        // Called on every value the binding gives (also the first, equal to the default): shows it and follows the box.
        private static object CoercePassword(DependencyObject depObj, object value)
        {
            PasswordBox box = (PasswordBox)depObj;
            // Detaching first stops the write to box.Password below from raising PasswordChanged
            // and looping back into SetPassword. Re-attaching after it keeps exactly one handler
            // however often this runs.
            box.PasswordChanged -= PasswordChangedHandler;
            // A null value shows as an empty box. The write is skipped when the box already holds
            // the text.
            if (box.Password != ((string)value ?? string.Empty))
                box.Password = (string)value ?? string.Empty;
            box.PasswordChanged += PasswordChangedHandler;
            return value;
        }

        private static void PasswordChangedHandler(object sender, RoutedEventArgs e)
        {
            PasswordBox box = (PasswordBox)sender;
            // The two-way binding carries this value back to the source.
            SetPassword(box, box.Password);
        }
    }
}
