using System.Windows;
using ClientPA.ViewModels;

namespace ClientPA.Views
{
    /// <summary>The login window (LoginVM.Show): the password box, which cannot be bound, passes the password to the model.</summary>
    public partial class LoginVw : Window
    {
        public LoginVw()
        {
            InitializeComponent();
            // PasswordBox.Password cannot be bound, so the box is filled when the view model
            // arrives. This also raises PasswordChanged, which writes the same value back.
            DataContextChanged += delegate
            {
                LoginVM vm = DataContext as LoginVM;
                if (vm != null)
                    txtPassword.Password = vm.Model.Password;
            };
        }

        /// <summary>
        /// Each change to the box is copied into the model at once.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            LoginVM vm = DataContext as LoginVM;
            if (vm != null)
                vm.Model.Password = txtPassword.Password;
        }
    }
}
